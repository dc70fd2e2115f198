namespace GTP.Dialogs
{
    public partial class ImportPreviewDialog
    {
    }
}
