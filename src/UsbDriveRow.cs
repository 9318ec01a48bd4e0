// 연결된 USB 한 줄. Code 가 null 이면 코드를 읽지 못한 드라이브(Reason 에 이유).
class UsbDriveRow
{
    public string Code;
    public string Drive = string.Empty;
    public string Label = string.Empty;
    public string Size = string.Empty;
    public string Reason = string.Empty;
}
