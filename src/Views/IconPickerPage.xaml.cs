/*
 * Shows the view model's icons in a grid whose column count follows the page width, passes a
 * tapped cell to the view model, and calls Cancel when the page disappears.
 */
using Microsoft.Maui.Controls;
using Elbelio.ViewModels;
namespace Elbelio.Views;
public partial class IconPickerPage:ContentPage
{
	private readonly IconPickerViewModel vm;
	public IconPickerPage(IconPickerViewModel vm){
		InitializeComponent();
		BindingContext=this.vm=vm;
	}
	protected override void OnDisappearing(){
		base.OnDisappearing();
		vm.Cancel();
	}
	protected override void OnSizeAllocated(double width,double height){
		base.OnSizeAllocated(width,height);
		// Width 360 gives (360-24)/56 = 6 columns, and narrow pages keep at least 4.
		var span=Math.Max(4,(int)((width-24)/56));
		if(width>0){
			if(List.ItemsLayout is GridItemsLayout g&&g.Span!=span){
				List.ItemsLayout=new GridItemsLayout(span,ItemsLayoutOrientation.Vertical);
			}
		}
	}
	private async void OnIconTapped(object sender,TappedEventArgs e){
		if(sender is View v&&v.BindingContext is IconCell cell){
			await vm.Choose(cell);
		}
	}
}
