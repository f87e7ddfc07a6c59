/*
 * Appends a line of text to a per-day log file in a configured directory, moving on to numbered
 * files once the current one reaches a configured size. It reads configuration on every call, and
 * a failed write is dropped without notice.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Text;

public class FileLog
{
    private readonly IConfiguration _configuration;
    private readonly object _lockObj = new object();

    public FileLog(IConfiguration configuration)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
    }

    public void WriteToFile(string log)
    {
        // Every exception is caught, so WriteToFile never throws to the caller. This includes
        // Directory.CreateDirectory failing on a missing directory setting.
        try
        {
            // appsettings 에서 설정 읽기
            int maxFileSizeMB = _configuration.GetValue<int>("Logging:MaxFileSizeMB");
            // The long literals keep the product from overflowing int; 5 MB gives 5,242,880 bytes.
            // A missing size setting reads as 0, so any existing file counts as full.
            long maxFileSizeBytes = maxFileSizeMB * 1024L * 1024L;
            string datePart = DateTime.Now.ToString("yyyyMMdd");
            string logDirectory = _configuration["Logging:LogFileDirectory"];

            Directory.CreateDirectory(logDirectory);

            // 기본 파일명: log-yyyyMMdd.log
            string basePrefix = "log-" + datePart;
            string baseSuffix = ".log";
            string fullPath = Path.Combine(logDirectory, basePrefix + baseSuffix);

            // 기존 파일 용량 초과 시, log-yyyyMMdd-1.log, -2.log... 으로 회피
            int index = 1;
            // If the base file and -1 are both full, the loop settles on -2. The first name that
            // does not exist also ends the loop.
            while (File.Exists(fullPath) && new FileInfo(fullPath).Length >= maxFileSizeBytes)
            {
                fullPath = Path.Combine(logDirectory, $"{basePrefix}-{index}{baseSuffix}");
                index++;
            }

            // 파일 기록 (Lock으로 멀티스레드 보호)
            lock (_lockObj)
            {
                // The file is created if it does not exist.
                File.AppendAllText(fullPath, log + Environment.NewLine, Encoding.UTF8);
            }
        }
        catch
        {
            // 로그 기록 실패 시 예외를 무시
        }
    }
}
