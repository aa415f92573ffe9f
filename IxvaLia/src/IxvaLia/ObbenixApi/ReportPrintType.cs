/*
 * Output formats a report can be printed to; Pdf comes first, so it is value zero and the enum's
 * default.
 */
namespace IxvaLia.ObbenixApi
{
    public enum ReportPrintType
    {
        Pdf,
        Html,
        Rtf,
        Bitmap,
        MetaFile,
        Tiff,
        MultiTiff,
        Jpeg,
        Png,
        Xls,
        Xlsx,
        Docx,
        Xps,
        Mhtml,
        Xhtml,
        Svg,
        Jqm,
        Xml,
        Text,
        TextLayout,
        Tty,
        Preview
    }
}
