/*
 * Builds the user-facing text and the small decisions for buying and preparing a USB-bound
 * licence: checking a drive's code, choosing the purchase path, size labels, and messages for the
 * drive picker and the copy-to-USB bundle. Every method depends only on its arguments, so callers
 * read the drive and file state themselves and pass in a pretty code (null when the code could not
 * be read) plus a reason string. DestFolder, ShouldCopyLic, BundleConfirm and BundleDone belong
 * together: the same destination and the same copy-licence choice should flow from the confirm
 * prompt to the done message. PlainCode is the single validator that BuyPath relies on before a
 * code goes into a query string.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Pro 기능 중 USB 라이선스 관련 도구. USB 전용 라이선스가 USB 코드에 묶이기 때문에
/// "이 프로그램이 실제로 그 USB 위에서 돌고 있는지"를 구매 전에 직접 확인시키고, exe·라이선스를 USB 에 함께 넣어 주는 역할의 문구와 판단.
/// </summary>
static class UsbTool {
    public const string LicUsbTitle    = "이 USB의 코드  (USB 전용 라이선스·횟수권을 신청할 때 필요합니다)";
    public const string LicDeviceTitle = "이 PC의 장치 코드  (PC 1대용 라이선스를 신청할 때만 필요합니다)";
    public const string PickTitle      = "연결된 USB 고르기";
    public const string PickIntro      = "구매할 USB 를 고르세요. 목록에 없으면 USB 를 꽂고 [새로 고침]을 누르세요.";
    public const string PickBuyHint    = "고른 USB 의 코드가 신청서에 미리 채워집니다. 받은 키는 그 USB 안의 프로그램에서 적용하세요.";

    /// <summary>끝에 \ 나 / 가 붙은 입력도 같은 대상 폴더가 되도록 한 곳에서 정리한다.</summary>
    public static string DestFolder(string root) {
        // Trailing separators are stripped so "E:\" and "E:" give the same fixed subfolder, "E:\"
        // then the subfolder name; a null root yields a path that starts with a backslash.
        string r = (root ?? string.Empty).TrimEnd('\\', '/');
        return r + "\\ShareMedic";
    }

    /// <summary>USB 전용 라이선스(다른 USB 에 묶인 키)는 같이 보내지 않는다 — 그 외의 유효한 라이선스 파일만 함께 복사한다.</summary>
    public static bool ShouldCopyLic(bool licFileExists, bool keyValid, string scope) {
        // The prefix test is case-sensitive, and a null scope counts as not bound, so such a
        // licence file is copied whenever it exists and its key is valid.
        bool usbbound = scope != null && scope.StartsWith("USB", StringComparison.Ordinal);
        return licFileExists && keyValid && !usbbound;
    }

    /// <summary>[코드 보기] 메시지. 읽기 실패 이유를 같이 보여 "왜 안 되는지"를 알 수 있게 한다.</summary>
    public static string CodeMessage(string prettyCode, string info) {
        // A non-null pretty code is the only sign of success; info is then ignored and used only
        // to explain a failure, with a default reason when it is empty.
        if (prettyCode != null)
            return "이 프로그램이 실행 중인 USB 의 코드\n\n    " + prettyCode + "\n\n(클립보드에 복사했습니다) 구매 신청서의 'USB 코드' 칸에 붙여넣으세요.\n"
                 + "※ 이 코드는 이 USB 에서만 같고, 다른 USB 나 PC 에서는 다릅니다.\n"
                 + "※ USB 전용 라이선스는 이 USB 안의 ShareMedic.exe 를 실행할 때만 Pro 가 됩니다.";
        return "이 USB 의 코드를 읽을 수 없습니다.\n사유: " + (string.IsNullOrEmpty(info) ? "USB 에서 실행 중이 아닙니다." : info)
             + "\n\n구매할 USB 에 ShareMedic.exe 를 복사한 뒤, 그 USB 안의 exe 를 실행해서 다시 확인하세요. ([USB용 묶음 만들기]를 쓰면 편합니다)"
             + "\n※ 고유 번호를 읽을 수 없는 USB(일부 저가 제품, SD 카드 리더 등)는 USB 전용 라이선스에 쓸 수 없습니다.";
    }

    /// <summary>라이선스 대화상자의 [이 USB 코드 복사] 박스 문구 — 읽기 실패 시에도 버튼이 의미가 되도록 이유를 채운다.</summary>
    public static string LicUsbBox(string prettyCode, string info) {
        if (prettyCode != null) return prettyCode;
        return "코드를 읽을 수 없습니다 - " + (string.IsNullOrEmpty(info) ? "이 프로그램이 USB 에서 실행 중이 아닙니다." : info);
    }
    /// <summary>
    /// readable should match whether LicUsbBox received a code, so the box and the hint under it
    /// agree.
    /// </summary>
    public static string LicUsbHint(bool readable) {
        return readable ? "이 코드를 구매 신청서의 'USB 코드' 칸에 붙여넣으세요. (PC 장치 코드와 다릅니다)"
                        : "구매할 USB 에서 이 프로그램을 실행해야 코드가 나옵니다. [USB용 묶음 만들기]가 편합니다.";
    }

    /// <summary>- 와 공백을 뺀 16자리 코드(A-Z, 2-7)를 돌려준다. 형식이 맞지 않으면 null.</summary>
    public static string PlainCode(string code) {
        if (code == null) return null;
        // Dashes and spaces are removed and letters are upper-cased before checking, so
        // "abcd-efgh-ijkl-mn23" becomes "ABCDEFGHIJKLMN23" and passes.
        string plain = code.Replace("-", string.Empty).Replace(" ", string.Empty).ToUpperInvariant();
        if (plain.Length != 16) return null;
        // Only A-Z and 2-7 pass, so a single 0, 1, 8, 9 or any other character rejects the whole
        // code.
        foreach (char c in plain)
            if ((c < 'A' || c > 'Z') && (c < '2' || c > '7')) return null;
        return plain;
    }
    /// <summary>구매 링크. 코드를 읽을 수 있으면 주소에 붙이고, 아니면 /buy.php 로 간다.</summary>
    public static string BuyPath(string code, string kind) {
        // Going through PlainCode means only the cleaned 16-character form reaches the query, so
        // it needs no escaping; an unreadable or malformed code drops both parameters and returns
        // the bare buy path.
        string plain = PlainCode(code);
        if (plain == null) return "/buy.php";
        // Any kind other than exactly "pc", null included, becomes "usb".
        return "/buy.php?kind=" + (kind == "pc" ? "pc" : "usb") + "&hwid=" + plain;
    }

    public static string SizeText(long bytes) {
        if (bytes <= 0) return string.Empty;
        // Dividing by 2^30 gives binary gigabytes: 250,000,000,000 bytes is about 232.8 and rounds
        // to "233GB"; 16,000,000,000 is about 14.9 and gives "14.9GB"; 500,000,000 falls below 1
        // and truncates to "476MB"; zero or negative gives empty text.
        double gb = bytes / 1073741824.0;
        if (gb >= 100) return ((long)Math.Round(gb)) + "GB";
        if (gb >= 1) return gb.ToString("0.#") + "GB";
        return ((long)(bytes / 1048576.0)) + "MB";
    }
    /// <summary>
    /// An empty reason falls back to a generic unknown-reason text, so a row never ends after the
    /// dash.
    /// </summary>
    public static string RowCodeText(string pretty, string reason) {
        return pretty != null ? pretty : "읽을 수 없음 - " + (string.IsNullOrEmpty(reason) ? "이유를 알 수 없습니다" : reason);
    }
    public static string RowShort(string pretty, string reason) {
        return pretty != null ? pretty : "읽을 수 없음 (이유는 아래)";
    }

    /// <summary>
    /// any tells whether some drives were found at all, so the empty-list text can tell "none
    /// readable" apart from "none connected".
    /// </summary>
    public static string PickEmpty(bool any) {
        return any ? "코드를 읽을 수 있는 USB 가 없습니다. 읽을 수 없는 이유는 목록에 표시됩니다."
                   : "연결된 USB 가 없습니다. USB 를 꽂고 [새로 고침]을 누르세요.";
    }

    // ---- USB용 묶음 만들기(복사) 문구 ----
    public static string BundleConfirm(string prettyCode, string destDir, bool exeExists, bool copyLic) {
        // prettyCode is expected to be non-null here, because BundleRefuse covers unreadable
        // drives; the licence line appears only when copyLic is set (see ShouldCopyLic), and the
        // overwrite warning appears only when the target exe already exists.
        return "선택한 USB 의 코드: " + prettyCode + "\n\n다음 위치에 ShareMedic 을 복사합니다:\n  " + destDir + "\\ShareMedic.exe"
             + (copyLic ? "\n  " + destDir + "\\ShareMedic.lic  (지금 적용된 라이선스 키)" : string.Empty)
             + (exeExists ? "\n\n※ 이미 같은 이름의 ShareMedic.exe 가 있으면 덮어씁니다." : string.Empty)
             + "\n\n진행할까요?";
    }
    /// <summary>
    /// copiedLic should reflect what was actually copied rather than what was planned, so the files
    /// listed match what is on the USB.
    /// </summary>
    public static string BundleDone(string prettyCode, string destDir, bool copiedLic) {
        return "USB 에 ShareMedic 을 복사했습니다.\n  " + destDir + "\\ShareMedic.exe"
             + (copiedLic ? "\n  " + destDir + "\\ShareMedic.lic" : string.Empty)
             + "\n\n이 USB 의 코드: " + prettyCode + "  (클립보드에 복사했습니다)"
             + "\n\n다음 순서:\n  1. 구매 신청서의 'USB 코드' 칸에 위 코드를 붙여넣고 신청합니다."
             + "\n  2. 키를 받으면, 이 USB 안의 ShareMedic.exe 를 실행해 [라이선스]에서 키를 적용합니다."
             + "\n  3. 적용할 때 'exe와 같은 폴더에도 저장'을 체크해야 USB 에 ShareMedic.lic 가 만들어집니다."
             + "\n※ USB 전용 키는 이 USB 에서만 Pro 입니다. 다른 USB 나 PC 로 복사하면 무료판이 됩니다.";
    }
    /// <summary>
    /// States that nothing was copied; an empty error falls back to a generic could-not-read
    /// reason.
    /// </summary>
    public static string BundleRefuse(string err) {
        return "이 USB 는 USB 전용 라이선스에 쓸 수 없습니다.\n사유: " + (string.IsNullOrEmpty(err) ? "코드를 읽지 못했습니다." : err)
             + "\n\n다른 USB 를 선택하세요. (복사는 하지 않았습니다)";
    }
}
