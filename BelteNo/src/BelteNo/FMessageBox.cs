/*
 * Builds a modal message box by hand: the MessageBoxButtons choice becomes an ordered list of
 * answers, and a fixed 240x268 top-most form shows the text in a label above one equal-width row
 * of buttons. Each button carries its answer as its DialogResult, so pressing it closes the dialog
 * with that value. The one-argument overload forwards with an empty caption and a single OK
 * button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace BelteNo
{
    /// <summary>
    /// The program's message box: a full-screen form with the text and one button per answer.
    /// It can be shown from any thread; each call waits until the box is answered.
    /// </summary>
    public static class FMessageBox
    {
        public static void Show(string text)
        {
            Show(text, "", MessageBoxButtons.OK);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons)
        {
            List<DialogResult> answers = new List<DialogResult>();
            // OK and any value not listed fall to the default and get a single OK answer; the list
            // order is the buttons' left-to-right order.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: answers.Add(DialogResult.OK); answers.Add(DialogResult.Cancel); break;
                case MessageBoxButtons.YesNo: answers.Add(DialogResult.Yes); answers.Add(DialogResult.No); break;
                case MessageBoxButtons.YesNoCancel: answers.Add(DialogResult.Yes); answers.Add(DialogResult.No); answers.Add(DialogResult.Cancel); break;
                case MessageBoxButtons.RetryCancel: answers.Add(DialogResult.Retry); answers.Add(DialogResult.Cancel); break;
                case MessageBoxButtons.AbortRetryIgnore: answers.Add(DialogResult.Abort); answers.Add(DialogResult.Retry); answers.Add(DialogResult.Ignore); break;
                default: answers.Add(DialogResult.OK); break;
            }

            using (Form box = new Form())
            {
                box.Name = "FMessageBox";
                box.Text = caption;
                box.ClientSize = new Size(240, 268);
                box.TopMost = true;
                box.StartPosition = FormStartPosition.CenterScreen;

                Label message = new Label();
                message.Name = "Message";
                message.Text = text;
                message.Location = new Point(8, 8);
                message.Size = new Size(224, 212);
                box.Controls.Add(message);

                // The label's 224 pixels are shared out after 4-pixel gaps, so three answers give
                // (224 - 8) / 3 = 72, with buttons at x = 8, 84 and 160 and the last ending at
                // 232; integer division can leave up to two pixels unused on the right.
                int width = (224 - 4 * (answers.Count - 1)) / answers.Count;
                for (int i = 0; i < answers.Count; i++)
                {
                    Button b = new Button();
                    b.Text = answers[i].ToString();
                    b.DialogResult = answers[i];
                    b.Location = new Point(8 + i * (width + 4), 232);
                    b.Size = new Size(width, 28);
                    box.Controls.Add(b);
                    // Enter picks the first answer: OK, Yes or Abort.
                    if (i == 0)
                        box.AcceptButton = b;
                }
                // Returns the pressed button's DialogResult, or Cancel when the window is closed
                // without a button; the using disposes the form and its controls afterwards.
                return box.ShowDialog();
            }
        }
    }
}
