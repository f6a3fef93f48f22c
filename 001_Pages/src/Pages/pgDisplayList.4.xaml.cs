using Valmezo.Models;
using Valmezo.Services;
using Valmezo.ViewModels;
using Xamarin.Forms;

namespace D6500.Pages
{
    public partial class pgDisplayList : ContentPage
    {
        DisplayListViewModel ViewModel;

        public static ListView MyListView { get; private set; }

        public pgDisplayList(DisplayListViewModel viewModel)
        {
            InitializeComponent();
            BindingContext = ViewModel = viewModel;

            MyListView = DisplayListView;
        }

        private void OnDisplayItemTapped(object sender, SelectedItemChangedEventArgs e)
        {
            Display item = (Display)e.SelectedItem;
            if (item == null) return;

            ItemTappedCommand.ExecuteAsync(item);
            DisplayListView.SelectedItem = null; // Deselect item
        }
    }
}
