// Stand-in for WinUI's Microsoft.UI.Xaml.Controls and .Primitives. Controls only hold their values; the
// two that reach the user go through the host (Elbelio.Stubs.HostHook): ContentDialog asks it for a date,
// and an opened Popup shows its text as a toast.
using System.Globalization;
using Elbelio.Stubs;
using Microsoft.UI.Xaml.Media;

namespace Microsoft.UI.Xaml.Controls
{
    public class Control : FrameworkElement
    {
        public Brush? Background { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
    }

    public class ComboBox : Control { }

    public class TextBox : Control { }

    public class ScrollViewer : Control { }

    public class Image : FrameworkElement { }

    public class Border : FrameworkElement
    {
        public Brush? Background { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public Thickness Padding { get; set; }
        public UIElement? Child { get; set; }
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public double FontSize { get; set; } = 14;
        public TextWrapping TextWrapping { get; set; } = TextWrapping.NoWrap;
        public Brush? Foreground { get; set; }
    }

    public enum CalendarViewSelectionMode { None, Single, Multiple }

    public class CalendarView : Control
    {
        public CalendarViewSelectionMode SelectionMode { get; set; }
        public global::Windows.Globalization.DayOfWeek FirstDayOfWeek { get; set; }
        public IList<DateTimeOffset> SelectedDates { get; } = new List<DateTimeOffset>();

        /// <summary>Scrolls the calendar to the date; nothing is shown here.</summary>
        public void SetDisplayDate(DateTimeOffset date) { }
    }

    public enum ContentDialogButton { None, Primary, Secondary, Close }

    public enum ContentDialogResult { None, Primary, Secondary }

    public class ContentDialog : Control
    {
        public object? Title { get; set; }
        public object? Content { get; set; }
        public string PrimaryButtonText { get; set; } = "";
        public string CloseButtonText { get; set; } = "";
        public ContentDialogButton DefaultButton { get; set; }

        /// <summary>
        /// The host answers for the user: a date as dd.MM.yyyy is selected in the dialog's calendar and
        /// confirmed (Primary); any other answer closes the dialog (None).
        /// </summary>
        public Task<ContentDialogResult> ShowAsync()
        {
            var cal = Content as CalendarView;
            var shown = cal is { SelectedDates.Count: > 0 } ? $" ({cal.SelectedDates[0]:dd.MM.yyyy})" : "";
            var answer = HostHook.Ask("date", Title + shown);
            if (cal == null || !DateTime.TryParseExact(answer, "dd.MM.yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return Task.FromResult(ContentDialogResult.None);
            cal.SelectedDates.Clear();
            cal.SelectedDates.Add(date);
            return Task.FromResult(ContentDialogResult.Primary);
        }
    }
}

namespace Microsoft.UI.Xaml.Controls.Primitives
{
    public class Popup : FrameworkElement
    {
        private bool isOpen;

        public UIElement? Child { get; set; }
        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        /// <summary>Opening the popup shows the text it holds as a toast through the host.</summary>
        public bool IsOpen
        {
            get => isOpen;
            set
            {
                if (value && !isOpen) HostHook.Show(TextOf(Child));
                isOpen = value;
            }
        }

        private static string TextOf(UIElement? e) => e switch
        {
            TextBlock t => t.Text,
            Border b => TextOf(b.Child),
            _ => "",
        };
    }
}
