/*
 * Desktop shortcuts to an opened share. Unc builds the \\host\share address, FileName the .lnk
 * name for one host, and Create writes the shortcut through the Windows Script Host shell object,
 * reporting why when it cannot. WasDeclined and RememberDecline keep, for this run of the program,
 * the addresses whose offer the user turned down, so the question is not asked again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// 공유 폴더 바탕화면 바로가기. 비밀번호는 바로가기에 넣지 않는다(대상 주소만).
/// </summary>
internal static class ShareShortcut
{
    static readonly HashSet<string> declined = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>"\\host\share", 공유 이름이 없으면 "\\host".</summary>
    public static string Unc(string host, string share)
    {
        string h = (host ?? string.Empty).Trim().TrimStart('\\');
        string s = (share ?? string.Empty).Trim().Trim('\\');
        return "\\\\" + h + (s.Length > 0 ? "\\" + s : string.Empty);
    }

    /// <summary>
    /// "share (host).lnk", or "host.lnk" without a share; characters not allowed in file names
    /// become '_'.
    /// </summary>
    public static string FileName(string host, string share)
    {
        string h = (host ?? string.Empty).Trim().TrimStart('\\');
        string s = (share ?? string.Empty).Trim().Trim('\\');
        string name = s.Length > 0 ? s + " (" + h + ")" : h;
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        return name + ".lnk";
    }

    public static bool WasDeclined(string unc)
    {
        lock (declined) return declined.Contains(unc ?? string.Empty);
    }

    public static void RememberDecline(string unc)
    {
        lock (declined) declined.Add(unc ?? string.Empty);
    }

    /// <summary>바로가기 파일을 만든다. 실패하면 false 와 이유.</summary>
    public static bool Create(string lnkPath, string target, out string reason)
    {
        reason = string.Empty;
        object shell = null;
        try
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            if (t == null) { reason = "바로가기를 만드는 Windows 구성 요소(WScript.Shell)를 찾을 수 없습니다."; return false; }
            shell = Activator.CreateInstance(t);
            object lnk = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnkPath });
            Type lt = lnk.GetType();
            lt.InvokeMember("TargetPath", BindingFlags.SetProperty, null, lnk, new object[] { target });
            lt.InvokeMember("Save", BindingFlags.InvokeMethod, null, lnk, null);
            if (Marshal.IsComObject(lnk)) Marshal.ReleaseComObject(lnk);
            return true;
        }
        catch (Exception ex)
        {
            // InvokeMember wraps the shell's own error, so the inner message is the useful one.
            Exception e = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            reason = e.Message;
            return false;
        }
        finally
        {
            if (shell != null && Marshal.IsComObject(shell)) Marshal.ReleaseComObject(shell);
        }
    }
}
