/*
 * Tests whether a folder can be written by creating a file with a random name and then deleting
 * it. Run receives the name source, the create step and the delete step as delegates;
 * CreateNewFile and RandomSuffix are file-system and GUID implementations for them. When a name is
 * already taken, Run tries a fresh name, up to maxTries times.
 */
using System;
using System.IO;

/// <summary>
/// 공유 폴더 쓰기 시험의 로직(UI와 분리).
/// 기존 시험 파일이 있어도 덮어쓰지 않고(FileMode.CreateNew), 이 스크립트가 만든 파일만 지운다.
/// </summary>
internal static class WriteProbe
{
    public class Result
    {
        public bool CanWrite;
        public bool Created;
        public bool Deleted;
        public string Detail = string.Empty;
    }

    /// <summary>
    /// 같은 이름의 파일이 이미 있으면 다른 이름으로 다시 시도한다.
    /// createNew 가 false 이면 원래 있던 파일이므로 지우지 않는다.
    /// </summary>
    public static Result Run(string folder, Func<string> random, Func<string, bool> createNew,
                             Action<string> delete, int maxTries)
    {
        var r = new Result();
        // At least one attempt is made even when maxTries is zero or negative. If every attempt
        // hits an existing name, CanWrite stays false and Detail holds the retry message.
        for (int i = 0; i < Math.Max(1, maxTries); i++)
        {
            // TrimEnd avoids a doubled backslash when the folder already ends with one.
            var path = folder.TrimEnd('\\') + "\\" + NewName(random);
            bool made;
            try { made = createNew(path); }
            catch (Exception ex) { r.Detail = ex.Message; return r; }   // 생성 실패 — 지울 대상이 없음
            if (!made) { r.Detail = "같은 이름의 파일이 이미 있어 다른 이름으로 다시 시도했습니다."; continue; }
            r.Created = true;
            r.CanWrite = true;
            // Deletion runs only on a path this call created. If deletion throws, CanWrite stays
            // true and Detail records the leftover path.
            try { delete(path); r.Deleted = true; }
            catch (Exception ex) { r.Detail = "시험 파일을 지우지 못했습니다(" + ex.Message + "): " + path; }
            return r;
        }
        return r;
    }

    /// <summary>예측할 수 있는 이름을 쓰지 않도록 난수를 섞는다.</summary>
    public static string NewName(Func<string> random)
    {
        return ".sharemedic_write_test_" + random() + ".tmp";
    }

    /// <summary>시험 파일을 새로 만든다. 이미 있으면 false — 그대로 있는 파일을 지우지 않기 위해 덮어쓰지 않는다.</summary>
    public static bool CreateNewFile(string path)
    {
        try
        {
            // CreateNew throws instead of truncating, so a file already at this path is never
            // overwritten. One byte is written to prove write access.
            using (var fs = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                fs.WriteByte(0x78);
            return true;
        }
        catch (IOException)
        {
            // An IOException with the file present is treated as a name clash. Any other
            // IOException, such as one for a missing folder, is rethrown and ends Run's loop.
            if (File.Exists(path)) return false;   // 이미 있음 — 호출부가 다른 이름으로 다시 시도한다
            throw;
        }
    }

    /// <summary>GUID 앞 12자(충돌 확률 무시 가능).</summary>
    public static string RandomSuffix()
    {
        // Format N gives 32 hex digits with no hyphens, and the first 12 are kept.
        return Guid.NewGuid().ToString("N").Substring(0, 12);
    }
}
