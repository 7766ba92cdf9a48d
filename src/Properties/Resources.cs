/*
 * Supplies the dialer's localized texts and button images. Each text property looks its key up
 * through one shared ResourceManager on every read. Each image property decodes a new Bitmap from
 * a resource stream embedded in the assembly.
 */
namespace MUC.Properties
{
    using System.Drawing;
    using System.Resources;

    /// <summary>
    /// The dialer's texts, from Resources.resx, and the images of its Windows Forms buttons, embedded beside it.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The base name must match the name of the embedded .resources resource. If no usable
        /// resource set is found, each GetString call throws MissingManifestResourceException.
        /// </summary>
        private static readonly ResourceManager ResourceManager = new ResourceManager("MUC.Properties.Resources", typeof(Resources).Assembly);

        internal static string ApplicationHelpHotKeys { get { return ResourceManager.GetString("ApplicationHelpHotKeys"); } }
        internal static string LyncCLIOptions { get { return ResourceManager.GetString("LyncCLIOptions"); } }
        internal static string MobileCLIOptions { get { return ResourceManager.GetString("MobileCLIOptions"); } }
        internal static string LogoutQuestion { get { return ResourceManager.GetString("LogoutQuestion"); } }
        internal static string ProductNoneText { get { return ResourceManager.GetString("ProductNoneText"); } }
        internal static string LostConnection { get { return ResourceManager.GetString("LostConnection"); } }
        internal static string LostConnectionText { get { return ResourceManager.GetString("LostConnectionText"); } }

        internal static Bitmap SMSSpeechBubble32x32 { get { return EmbeddedBitmap("SMSSpeechBubble32x32.png"); } }
        internal static Bitmap TelephoneIcon32x32 { get { return EmbeddedBitmap("TelephoneIcon32x32.png"); } }

        private static Bitmap EmbeddedBitmap(string fileName)
        {
            // The name is prefixed with the namespace, so "TelephoneIcon32x32.png" is read as
            // "MUC.Properties.TelephoneIcon32x32.png". An unknown name gives a null stream, which
            // makes the Bitmap constructor throw. Each read returns a separate Bitmap, which the
            // caller disposes.
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("MUC.Properties." + fileName));
        }
    }
}
