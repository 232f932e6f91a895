/*
 * Positions of the state bitmaps in the array from GetBitmapsFromHeight, as DataGridStateColumn
 * uses them when it paints. The values must match the order of that array.
 */
namespace CyneRa.AwnClient
{
    using AwnClientUI.Net.Managers;
using CyneRa.Services;
    using System.Runtime.CompilerServices;

    public static class ImageConstants
    {
        public const int ImageAbort = 0;
        public const int ImageActive = 1;
        public const int ImageActiveLocked = 2;
        public const int ImageCar = 3;
        public const int ImageFinished = 4;
        public const int ImageFinishedDanger = 5;
        public const int ImageFinishedError = 6;
        public const int ImageFinishedOk = 7;
        public const int ImageFinishedWarning = 8;
        public const int ImageNew = 9;
        public const int ImageNotCompleted = 10;
        public const int ImagePause = 11;
    }
}
