/*
 * Writes a Korean-facing activity log in which every event carries a day header, a 12-hour local
 * line and a technical line, all shown in UTC+9. Callers go through Record, or through its
 * wrappers ProcessExited and Failure, which scrub the detail text with Redact and then append to
 * the file. A shared in-memory map of the last Korean date written per path is guarded by one
 * lock, so the header appears once per day. Show displays an entry in native message boxes, with
 * an optional second box for details.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace TorvaRix.PortableDisplay;

internal sealed record LogEntry(DateTimeOffset Time, string State, string Message, string Detail)
{
    /// <summary>
    /// Uses "\n" because this text goes to a message box, while Record writes file lines with
    /// Environment.NewLine.
    /// </summary>
    internal string Body => ReadableLog.Header(Time) + "\n" +
                             ReadableLog.Line(Time, State, Message);
    internal string Technical =>
        Time.ToOffset(TimeSpan.FromHours(9)).ToString("yyyy-MM-dd HH:mm:ss.fff zzz", CultureInfo.InvariantCulture) +
        " | " + State + " | " + Message + " | " + Detail;
}

internal static partial class ReadableLog
{
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DateOnly> LastDate = new(StringComparer.OrdinalIgnoreCase);

    internal static string Header(DateTimeOffset time)
    {
        var korean = time.ToOffset(TimeSpan.FromHours(9));
        return $"{korean.Year}년 {korean.Month}월 {korean.Day}일 · 한국 시간";
    }

    internal static string Line(DateTimeOffset time, string state, string message)
    {
        var korean = time.ToOffset(TimeSpan.FromHours(9));
        // Converts to a 12-hour clock, so hour 0 becomes 오전 12 and hour 13 becomes 오후 1.
        int hour = korean.Hour % 12; if (hour == 0) hour = 12;
        return $"{(korean.Hour < 12 ? "오전" : "오후")} {hour}:{korean.Minute:00}:{korean.Second:00} | {state} | {message}";
    }

    internal static LogEntry Record(string path, string state, string message, string detail = "",
        DateTimeOffset? time = null)
    {
        var entry = new LogEntry(time ?? DateTimeOffset.Now, state, message, Redact(detail));
        // The day is taken in UTC+9, not the machine's zone, so it matches the header text.
        var day = DateOnly.FromDateTime(entry.Time.ToOffset(TimeSpan.FromHours(9)).DateTime);
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // The date header opens each Korean day of each log, so the lines below it can show the
            // time alone.
            var header = LastDate.TryGetValue(path, out var last) && last == day
                ? ""
                : Header(entry.Time) + Environment.NewLine;
            File.AppendAllText(path, header + Line(entry.Time, state, message) + Environment.NewLine
                + entry.Technical + Environment.NewLine);
            LastDate[path] = day;
        }
        return entry;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(IntPtr owner, string text, string caption, uint style);

    internal static LogEntry ProcessExited(
        string path, string name, int exitCode, string detail = "",
        DateTimeOffset? time = null) =>
        Record(path,
            exitCode == 0 ? "확인대기" : "실패",
            exitCode == 0 ? name + " 프로세스 종료를 확인했습니다. 실제 기능 완료 여부는 확인되지 않았습니다."
                          : name + " 프로세스가 오류 코드로 종료됐습니다. 실제 작업 결과는 확인되지 않았습니다. 본체 화면과 상세 기록을 확인하세요.",
            $"ExitCode={exitCode}; {detail}", time);

    internal static LogEntry Failure(string path, string stage, Exception exception,
        DateTimeOffset? time = null)
    {
        // FileNotFoundException must stay above IOException: it derives from it, so the order
        // picks the more specific message.
        string plainCause = exception switch
        {
            FileNotFoundException => "필요한 파일을 찾지 못했습니다. 배포 파일 구성을 확인하세요.",
            UnauthorizedAccessException => "파일 또는 등록 작업의 접근 권한이 거절됐습니다. 해당 폴더와 계정 권한을 확인하세요.",
            IOException => "파일 읽기 또는 쓰기를 수행하지 못했습니다. 사용 중인 파일과 저장 공간을 확인하세요.",
            _ => "이 단계를 완료하지 못했습니다. 자세히 보기의 원인을 확인한 뒤 필요한 파일·권한을 확인하세요."
        };
        return Record(path, "실패", $"{stage} 실패. {plainCause} 실제 목표 완료 여부는 확인되지 않았습니다.",
            $"{exception.GetType().Name}: {exception.Message}; Log={path}", time);
    }

    internal static void Show(LogEntry entry, string title, bool error = false)
    {
        // These are Win32 values: 4 asks for Yes/No buttons, 16 and 64 choose the error and
        // information icons, and a return of 6 means Yes was pressed.
        const uint yesNo = 4;
        int answer = MessageBoxW(IntPtr.Zero, entry.Body + "\n\n자세히 보기: 예 · 닫기: 아니요",
            title, (uint)(error ? 16 : 64) | yesNo);
        if (answer == 6)
            MessageBoxW(IntPtr.Zero, entry.Body + "\n\n자세히 보기\n" + entry.Technical,
                title + " · 자세히 보기", (uint)(error ? 16 : 64));
    }

    internal static string Redact(string text)
    {
        // Masks values after "Bearer", then quoted and unquoted key=value secrets, then
        // user:password in URLs, and finally cuts the text to 4096 characters plus a marker.
        text = Regex.Replace(text, "(?i)(bearer\\s+)\\S+", "$1[가림]");
        text = Regex.Replace(text, "(?i)([\"']?(?:access[_-]?token|refresh[_-]?token|token|password|passwd|secret|api[_-]?key)[\"']?\\s*[=:]\\s*)([\"'])(.*?)\\2", "$1$2[가림]$2");
        text = Regex.Replace(text, "(?i)((?:access[_-]?token|refresh[_-]?token|token|password|passwd|secret|api[_-]?key)\\s*[=:]\\s*[\"']?)[^\\s,;\"']+", "$1[가림]");
        text = Regex.Replace(text, "(?i)(https?://)[^\\s/@]+:[^\\s/@]+@", "$1[가림]@");
        return text.Length <= 4096 ? text : text[..4096] + "\n[상세 길이 제한]";
    }
}
