namespace Elbelio.Views;

public partial class EditPage : ContentPage
{
	public EditPage()
	{
		InitializeComponent();
	}

	/// <summary>
	/// Builds one card per choice field: a header row with the type icon and label, the menu button
	/// at the right of that row, and below them the picker spanning both columns.
	/// </summary>
	private DataTemplate CreateChoiceFieldTemplate() => new DataTemplate(() =>
	{
		var typeIcon = new Label
		{
			Style = FindResource("Glyph") as Style,
			FontSize = 16
		};
		typeIcon.SetBinding(Label.TextProperty, new Binding("TypeIcon"));
		typeIcon.SetAppTheme(Label.TextColorProperty, FindResource("PrimaryLight"), FindResource("PrimaryDark"));

		var fieldLabel = new Label
		{
			FontFamily = "OpenSansSemibold",
			FontSize = 13,
			VerticalOptions = LayoutOptions.Center
		};
		fieldLabel.SetBinding(Label.TextProperty, new Binding("Label"));
		fieldLabel.SetAppTheme(Label.TextColorProperty, FindResource("PrimaryLight"), FindResource("PrimaryDark"));

		var header = new HorizontalStackLayout
		{
			Spacing = 6,
			VerticalOptions = LayoutOptions.Center,
			Children = { typeIcon, fieldLabel }
		};

		var menuButton = new Button
		{
			Style = FindResource("IconButtonMuted") as Style,
			Text = "\uE5D4"
		};
		// Column 1 is sized Auto, so the button keeps its own width while the header takes the
		// Star column.
		Grid.SetColumn(menuButton, 1);
		menuButton.SetBinding(Button.CommandProperty, new Binding("MenuCommand"));

		var picker = new Picker
		{
			Margin = new Thickness(0, 0, 12, 0),
			Title = "Выберите значение"
		};
		Grid.SetRow(picker, 1);
		Grid.SetColumnSpan(picker, 2);
		picker.SetBinding(Picker.ItemsSourceProperty, new Binding("Options"));
		// SelectedItem binds to ChoiceValue, so the value has to match an entry in Options or no
		// item shows as selected.
		picker.SetBinding(Picker.SelectedItemProperty, new Binding("ChoiceValue"));

		var grid = new Grid
		{
			RowDefinitions =
			{
				new RowDefinition(GridLength.Auto),
				new RowDefinition(GridLength.Auto)
			},
			ColumnDefinitions =
			{
				new ColumnDefinition(GridLength.Star),
				new ColumnDefinition(GridLength.Auto)
			},
			Children = { header, menuButton, picker }
		};

		return new Border
		{
			Style = FindResource("Card") as Style,
			Padding = new Thickness(16, 8, 4, 4),
			Content = grid
		};
	});

	/// <summary>
	/// Looks in the page's resources first, then the application's, and returns null if the key is
	/// in neither; the "as Style" casts then also yield null.
	/// </summary>
	private object FindResource(string key)
	{
		if (Resources.TryGetValue(key, out var value))
			return value;
		if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
			return value;
		return null;
	}
}
