namespace GTP.UI.Services.Proxy
{
    /// <summary>
    /// The school administration programs whose exports can be imported.
    /// </summary>
    public enum ImportType
    {
        DaNiS,
        SibankPlus,
        Magellan,
        LuSD,
        WinSchool,
        Excel,
        AsvBw,
        SchoolSh
    }
}
