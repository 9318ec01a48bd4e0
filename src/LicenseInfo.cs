/// <summary>라이선스 검증 결과(Valid가 false면 Error에 사유).</summary>
class LicenseInfo
{
    public bool Valid;
    public string Error;
    /// <summary>
    /// ErrorDetail and Scope start as empty strings, while Error, Edition, Id, Name and Hwid stay
    /// null until assigned.
    /// </summary>
    public string ErrorDetail = string.Empty;
    public string Scope = string.Empty;
    public string Edition;
    public string Id;
    public string Name;
    public string Hwid;
    public int Issued;
    public int UpdatesUntil;
    public int UseUntil;
}
