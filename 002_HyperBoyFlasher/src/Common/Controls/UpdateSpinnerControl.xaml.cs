namespace HyperBoyFlasher.Common.Controls
{
    /// <summary>
    /// Shows activity while IsEnabled is true.
    /// </summary>
    public partial class UpdateSpinnerControl
    {
        public UpdateSpinnerControl()
        {
            InitializeComponent();
        }
    }
}
