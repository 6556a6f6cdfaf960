/*
 * Holds the title, message and positive and negative button captions of a two-choice message,
 * copied by the constructor into public fields that stay writable.
 */
namespace NeoBeat.VisibleNeoBeat.NeoBeatConfig.ConfigRow
{
    public class SimpleDisplayMessage
    {
        public string Title;
        public string Message;
        public string PositiveButtonText;
        public string NegativeButtonText;

        public SimpleDisplayMessage(string title, string message, string positiveButtonText, string negativeButtonText)
        {
            Title = title;
            Message = message;
            PositiveButtonText = positiveButtonText;
            NegativeButtonText = negativeButtonText;
        }
    }
        
}
