/*
 * Nine text placements on a three-by-three grid: rows from top to bottom, each row from left to
 * right.
 */
using Microsoft.Win32;
using System.Drawing.Imaging;

namespace BingDailyImage {
    /// <summary>
    /// Members take the default values 0 through 8 in the order listed, so reordering them changes
    /// each member's number.
    /// </summary>
    public enum TextPosition {
        TopLeft,
        TopCenter,
        TopRight,
        MiddleLeft,
        MiddleCenter,
        MiddleRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    };
}
