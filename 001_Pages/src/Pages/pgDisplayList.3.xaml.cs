using System.Collections.ObjectModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Microsoft.AppCenter.Crashes;
using Microsoft.AppCenter.Analytics;
using Xamarin.Essentials;
using Valmezo.Models;
using System.Net.NetworkInformation;
namespace D6500.Pages
{
    public partial class pgDisplayList : ContentPage
    {

        public static ObservableCollection<Display> DisplayList = new ObservableCollection<Display>();
    }
}
