/*
 * Declares the two image encodings, JPEG and PNG.
 */
namespace QuaroLio.App.Services
{
    public enum ImageFormatKind { Jpeg, Png }
}
