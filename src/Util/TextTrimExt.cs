/*
 * Supplies an attached SourceText property: setting it on a TextBlock copies the value into Text
 * and switches on character-ellipsis trimming, so bound text is trimmed.
 */
using System.Windows;
using System.Windows.Controls;

namespace obleTor.Util
{
	// Extensión para hacer data binding de TextTrimming en WPF
	public static class TextTrimExt
	{
		public static readonly DependencyProperty SourceTextProperty =
			DependencyProperty.RegisterAttached("SourceText", typeof(string), typeof(TextTrimExt), new PropertyMetadata(null, SourceTextPropertyChanged));

		private static void SourceTextPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			// On any other element the value is only stored; null becomes an empty Text.
			if (d is TextBlock textBlock)
			{
				textBlock.Text = e.NewValue as string ?? string.Empty;
				textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
			}
		}

		public static string GetSourceText(DependencyObject obj)
		{
			return (string)obj.GetValue(SourceTextProperty);
		}

		public static void SetSourceText(DependencyObject obj, string value)
		{
			obj.SetValue(SourceTextProperty, value);
		}
	}
}
