namespace Privalix.Core.Export;

/// <summary>PDF sayfa boyutu; varsayılan A4.</summary>
public enum PdfPaper
{
    A4,
    A5,
    Letter,
}
