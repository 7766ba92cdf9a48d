using System;
using MUC.Common;

namespace MUC
{
    /// <summary>
    /// Interaction logic for DialPadWindow.xaml: the dial pad floating on its own, while the main window follows Lync.
    /// </summary>
    public partial class DialPadWindow
    {
        public DialPadWindow()
        {
            InitializeComponent();
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            IconHelper.RemoveIcon(this);
        }
    }
}
