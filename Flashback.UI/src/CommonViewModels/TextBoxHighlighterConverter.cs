/*
 * Turns a string marked up with <b>…</b> into a wrapping TextBlock of plain and bold Runs for
 * one-way binding. Non-string values give null, and ConvertBack always throws.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;

namespace Flashback.UI.CommonViewModels
{
    public class TextBoxHighlighterConverter : IValueConverter
    {
        public object Convert(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            var s = value as string;
            if (s != null)
            {
                var textBlock = new TextBlock();
                textBlock.TextWrapping = TextWrapping.WrapWithOverflow;
                var remaining = s;
                // The bold span ends at the first </b> after its <b>; a <b> with no later </b>, and
                // what follows it, stay plain text, as does a </b> before the first <b>.
                while (remaining.IndexOf("<b>") != -1 && remaining.IndexOf("</b>", remaining.IndexOf("<b>")) != -1)
                {
                    // Worked example for "a<b>bc</b>d": "<b>" is at 1 and "</b>" at 6. The plain
                    // Run is "a", and the bold Run starts at 4 with length 6-4=2, giving "bc".
                    textBlock.Inlines.Add(new Run(remaining.Substring(0, remaining.IndexOf("<b>"))));
                    textBlock.Inlines.Add(new Run(remaining.Substring(remaining.IndexOf("<b>") + 3,remaining.IndexOf("</b>", remaining.IndexOf("<b>")) - (remaining.IndexOf("<b>") + 3)))
                    {
                        FontWeight = FontWeights.Bold
                    });
                    // Continuing the example, the text after "</b>" starts at 6+4=10, so remaining
                    // becomes "d" and the loop ends. A nested "<b>x<b>y</b>" gives one bold Run
                    // "x<b>y".
                    remaining = remaining.Substring(remaining.IndexOf("</b>", remaining.IndexOf("<b>")) + 4);
                }
                // Skips an empty trailing Run, so an empty input string yields an empty TextBlock.
                if (remaining.Length > 0)
                {
                    textBlock.Inlines.Add(new Run(remaining));
                }
                return textBlock;
            }
            return null;
        }

        public object ConvertBack(
            object value,
            Type targetType,
            object parameter,
            CultureInfo culture)
        {
            throw new NotImplementedException("This converter cannot be used in two-way binding.");
        }
    }
}
