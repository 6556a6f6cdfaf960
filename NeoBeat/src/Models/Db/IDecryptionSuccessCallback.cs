/*
 * Callback contract for password outcomes, errors with a title and optional message, and backup or
 * restore state.
 */
namespace NeoBeat.Models.Db
{
    public interface IDecryptionSuccessCallback
    {
        void OnPasswordCorrect();

        void OnPasswordIncorrect();

        void OnError(string title, string message = "");

        void IsBackingUp(bool backingUp);

        void IsRestoring(bool restoring);
    }
}   
