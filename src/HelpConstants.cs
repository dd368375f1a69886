/// <summary>
/// Holds string constants naming help pages, each an .htm file name followed by a '#' anchor within
/// that page; several entries share one file and differ only in the anchor, as Import, CobraFeld
/// and AfterImport do.
/// </summary>
static class HelpConstants
{
    public const string Register = @"2_RegistrierungdesOptiServerModuls.htm#register";
    public const string Import = @"3_ImportvonOptiServerDatenindascobraCRM.htm#import";
    public const string CobraFeld = @"3_ImportvonOptiServerDatenindascobraCRM.htm#cobrafeld";
    public const string AfterImport = @"3_ImportvonOptiServerDatenindascobraCRM.htm#afterimport";
    public const string Export = @"4_AbgleichvoncobraEigen-undSperrlisten.htm#export";
    public const string Block = @"5_Werbeverweigererrecherchieren.htm#block";
    public const string Produktinfo = @"6_Produktinfo.htm#produktinfo";
    public const string UpdateCheck = @"6_Produktinfo.htm#updatecheck";
    public const string Desktop = @"7_DerOptiServerDesktop.htm#desktop";
}
