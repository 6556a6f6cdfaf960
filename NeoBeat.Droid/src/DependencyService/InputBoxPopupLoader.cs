/*
 * Shows an Android dialog with a single-line text box and returns the typed text with the label of
 * the button pressed. ShowPopup stores the definition and the created dialog in fields. When
 * MinChars is above zero, this object is registered as the box's text watcher, and
 * AfterTextChanged reads those fields to turn the OK button on or off. One instance therefore
 * tracks only the most recent dialog it showed.
 */
using Android.App;
using Android.Content;
using Android.Text;
using Android.Views;
using Android.Widget;
using Zalrevel.NeoBeat.Forms.Views.InputBox;
using System;

namespace NeoBeat.Droid.DependencyService
{
    public class InputBoxPopupLoader : Java.Lang.Object, IInputBoxPopupLoader, global::Android.Text.ITextWatcher
    {
        private AlertDialog _alertDialog;
        private InputBoxDefinition _inputDefinition;

        public void ShowPopup(InputBoxDefinition inputDefinition, bool isSecure)
        {
            _inputDefinition = inputDefinition;
            var alert = new AlertDialog.Builder(MainActivity.Instance);

            // The box is built before Create so that SetView is applied to the builder.
            EditText edit = CreateInputBox(_inputDefinition, isSecure, alert);

            alert.SetTitle(_inputDefinition.Title);
            alert.SetMessage(_inputDefinition.Text);
            alert.SetPositiveButton(_inputDefinition.PositiveButton, new EventHandler<DialogClickEventArgs>((senderAlert, args) =>
            {
                // The edit is captured by the lambda, so the text is read when the button is
                // pressed, not when the dialog is built.
                _inputDefinition.OnPopupClosed(new InputBoxArgs { Button = _inputDefinition.PositiveButton, Text = edit.Text });
            }));

            alert.SetNegativeButton(_inputDefinition.NegativeButton, new EventHandler<DialogClickEventArgs>((senderAlert, args) =>
            {
                _inputDefinition.OnPopupClosed(new Zalrevel.NeoBeat.Forms.Views.InputBox.InputBoxArgs { Button = _inputDefinition.NegativeButton, Text = edit.Text });
            }));

            // Create and Show must come before GetButton, because the dialog's buttons exist only
            // once it is shown.
            _alertDialog = alert.Create();
            _alertDialog.Show();

            // The button starts disabled even if the preset text already meets MinChars, and stays
            // so until the text is next edited.
            if (_inputDefinition.MinChars > 0)
            {
                // Disable button until enough characters are entered
                Button okButton = _alertDialog.GetButton((int)DialogButtonType.Positive);
                okButton.Enabled = false;
            }
        }

        private EditText CreateInputBox(InputBoxDefinition popup, bool isSecure, AlertDialog.Builder alert)
        {
            EditText edit = new EditText(MainActivity.Instance)
            {
                Hint = popup.InputBoxText
            };

            edit.SetSingleLine();
            // When secure, the password input type is combined with the asterisk transformation so
            // that typed characters are masked.
            edit.InputType = isSecure ? InputTypes.ClassText | InputTypes.TextVariationPassword : InputTypes.ClassText;
            if (isSecure)
            {
                edit.TransformationMethod = new AsteriskPasswordTransformationMethod();
            }

            var container = new FrameLayout(MainActivity.Instance);
            // Margins of 24 are applied on the left and right, and the box fills the width of the
            // frame.
            var parameters = new FrameLayout.LayoutParams(ViewGroup.LayoutParams.MatchParent, global::Android.Views.ViewGroup.LayoutParams.WrapContent)
            {
                LeftMargin = 24,
                RightMargin = 24
            };
            edit.LayoutParameters = parameters;
            // The hint text is also set as the initial content. Because the listener is added
            // afterward, this assignment does not trigger AfterTextChanged.
            edit.Text = popup.InputBoxText;

            if (_inputDefinition.MinChars > 0)
            {
                edit.AddTextChangedListener(this);
            }

            container.AddView(edit);
            alert.SetView(container);

            return edit;
        }

        /// <summary>
        /// This runs after every edit. For example, with MinChars 4, "abc" disables OK and "abcd"
        /// enables it.
        /// </summary>
        public void AfterTextChanged(IEditable s)
        {
            if (s.Length() >= _inputDefinition.MinChars)
            {
                Button okButton = _alertDialog.GetButton((int)DialogButtonType.Positive);
                okButton.Enabled = true;
            }
            else
            {
                Button okButton = _alertDialog.GetButton((int)DialogButtonType.Positive);
                okButton.Enabled = false;
            }
        }

        public void BeforeTextChanged(Java.Lang.ICharSequence s, int start, int count, int after)
        {
        }

        public void OnTextChanged(Java.Lang.ICharSequence s, int start, int before, int count)
        {
        }
    }
}
