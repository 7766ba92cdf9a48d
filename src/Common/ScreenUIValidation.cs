using System.Windows;

namespace MUC.Common {

    public class ScreenUIValidation {
        /// <summary>
        /// Check if the GUI position is out of screen
        /// </summary>
        /// <param name="loc">GUI location</param>
        /// <param name="size">GUI size</param>
        /// <returns>True is location is on screen</returns>
        public static bool IsWindowValidLocation(Point loc, Size size) {
            if (loc.X < SystemParameters.VirtualScreenLeft || loc.Y < SystemParameters.VirtualScreenTop) {
                return false;
            } else if (loc.X + size.Width > SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth) {
                return false;
            } else if (loc.Y + size.Height > SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Check if the GUI size fits on the screen
        /// </summary>
        /// <param name="size">The GUI size</param>
        /// <returns>True if size fits on screen</returns>
        public static bool IsWindowValidSize(Size size) {
            if (size.Height > SystemParameters.VirtualScreenHeight || size.Width > SystemParameters.VirtualScreenWidth) {
                return false;
            }
            return true;
        }
    }
}
