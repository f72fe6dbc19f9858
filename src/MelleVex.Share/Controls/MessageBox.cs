/*
 * Routes the program's message boxes through one place and hands them to the WPF message box.
 */
using System.Windows;

namespace MelleVex.Share.Controls
{
    /// <summary>
    /// The message box of the program.
    /// </summary>
    public static class MessageBox
    {
        /// <summary>
        /// Shows only an OK button.
        /// </summary>
        public static MessageBoxResult Show(string text, string caption) => Show(text, caption, MessageBoxButton.OK);

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton button)
            => System.Windows.MessageBox.Show(text, caption, button);
    }
}
