/*
 * Shows a native Android alert built from a popup definition. Each button reports its own label
 * back through OnPopupClosed.
 */
using Android.App;
using Android.Content;
using Zalrevel.NeoBeat.Forms.Views.InputBox;

namespace NeoBeat.Droid.DependencyService
{
    public class AlertMessagePopupLoader : IAlertBoxPopupLoader
    {
        public void ShowPopup(InputBoxDefinition popup)
        {
            var builder = new AlertDialog.Builder(MainActivity.Instance);
            builder.SetTitle(popup.Title);
            builder.SetMessage(popup.Text);
            // The label passed to the callback is the same string shown on the button.
            builder.SetPositiveButton(popup.PositiveButton, ((senderAlert, args) => popup.OnPopupClosed(new InputBoxArgs { Button = popup.PositiveButton })));

            // The negative button is added only when the definition names one, so a null or empty
            // label gives a dialog with a single button.
            if (!string.IsNullOrEmpty(popup.NegativeButton))
            {
                builder.SetNegativeButton(popup.NegativeButton, (senderAlert, args) => { popup.OnPopupClosed(new InputBoxArgs { Button = popup.NegativeButton }); });
            }

            builder.Show();
        }
    }
}
