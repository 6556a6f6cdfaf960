/*
 * Masks the characters of a password field with asterisks. The framework calls
 * GetTransformationFormatted to wrap the field's text, and the wrapper answers every CharAt with
 * '*' while taking its length from the real text, so the shown mask has the same length as the
 * input.
 */
using Android.Runtime;
using Android.Text;
using Android.Text.Method;
using Android.Views;
using Java.Lang;
using System.Collections.Generic;

namespace NeoBeat.Droid
{
    public class AsteriskPasswordTransformationMethod : PasswordTransformationMethod
    {
        /// <summary>
        /// Each call wraps the current source, so the mask follows the text as it changes.
        /// </summary>
        public override ICharSequence GetTransformationFormatted(ICharSequence source, View view)
        {
            return new PasswordCharSequence(source);
        }

        private class PasswordCharSequence : Java.Lang.Object, ICharSequence
        {
            private readonly ICharSequence mSource;

            public PasswordCharSequence(ICharSequence source)
            {
                mSource = source;
            }

            /// <summary>
            /// The index is ignored. For a source of "abc", every index from 0 to 2 gives '*'.
            /// </summary>
            public char CharAt(int index)
            {
                return '*';
            }

            public IEnumerator<char> GetEnumerator()
            {
                return mSource.GetEnumerator();
            }

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return mSource.GetEnumerator();
            }

            /// <summary>
            /// This is forwarded so the masked text has exactly as many characters as the source.
            /// </summary>
            public int Length()
            {
                return mSource.Length();
            }

            public ICharSequence SubSequenceFormatted(int start, int end)
            {
                return mSource.SubSequenceFormatted(start, end);
            }
        }
    }
}
