/*
 * Lists the three transformation modes: Kq, diagonal Newton and full Newton.
 */
namespace NorraVan
{
    public enum TransformationMode
    {
        Kq,
        DiagNewton,
        FullNewton,
    }
}
