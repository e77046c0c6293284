/*
 * Declares the two page orientations, portrait and landscape.
 */
namespace QuaroLio.App.Models
{
    public enum PageOrientation { Portrait, Landscape }
}
