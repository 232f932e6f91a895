/*
 * Defines two grid image-cell drawing options, numbered zero and one.
 */
namespace CyneRa.AwnClient
{
    public enum GridImageCellDrawOption
    {
        NoResize = 0,
        FitProportionally = 1
    }
}
