using System;
using Xamarin.Forms;

namespace Zalrevel.NeoBeat.Forms.Views.InputBox
{
    public class InputBoxArgs : EventArgs
    {
        public string Button { get; set; }
        public string Text { get; set; }
    }

    /// <summary>Shows an OK-only or OK/Cancel message (the platform's implementation).</summary>
    public interface IAlertBoxPopupLoader
    {
        void ShowPopup(InputBoxDefinition popup);
    }

    /// <summary>Shows a text prompt, masked when isSecure (the platform's implementation).</summary>
    public interface IInputBoxPopupLoader
    {
        void ShowPopup(InputBoxDefinition inputDefinition, bool isSecure);
    }

    /// <summary>
    /// A message (isAlert) or a text prompt; Show hands it to the platform's popup loader, which
    /// reports the pressed button (and the typed text) through OnPopupClosed.
    /// </summary>
    public class InputBoxDefinition
    {
        readonly bool _isSecure;
        readonly bool _isAlert;

        public string Title { get; }
        public string Text { get; }
        public string PositiveButton { get; }
        public string NegativeButton { get; }
        /// <summary>The hint and the initial text of the prompt.</summary>
        public string InputBoxText { get; }
        /// <summary>OK stays disabled until this many characters are typed (0: always enabled).</summary>
        public int MinChars { get; }

        public event EventHandler<InputBoxArgs> PopupClosed;

        /// <param name="reserved">Passed false by every caller and read by no loader.</param>
        public InputBoxDefinition(string title, string text, string positiveButton, string negativeButton, bool isSecure, bool isAlert,
            string placeholder = null, bool reserved = false, int minChars = 0)
        {
            Title = title;
            Text = text;
            PositiveButton = positiveButton;
            NegativeButton = negativeButton;
            _isSecure = isSecure;
            _isAlert = isAlert;
            InputBoxText = placeholder;
            MinChars = minChars;
        }

        public void Show()
        {
            if (_isAlert)
            {
                DependencyService.Get<IAlertBoxPopupLoader>().ShowPopup(this);
            }
            else
            {
                DependencyService.Get<IInputBoxPopupLoader>().ShowPopup(this, _isSecure);
            }
        }

        public void OnPopupClosed(InputBoxArgs args)
        {
            PopupClosed?.Invoke(this, args);
        }
    }
}
