using Xamarin.CommunityToolkit.Models;
using Xamarin.CommunityToolkit.UI.Views;
using Xamarin.Essentials;
using Xamarin.Forms;
using D6500.ViewModel;
using System.Timers;
using D6500.Data;
using D6500.Services;
using Valmezo;
using Valmezo.Models;
using static D6500.Services.Option__;
using static D6500.D6500Constants;
using Microsoft.AppCenter.Crashes;

namespace D6500.Pages
{
    [QueryProperty(nameof(tv), nameof(tv))]
    public partial class pgTimer : ContentPage
    {
        double buttonHeight;

        public pgTimer()
        {
            InitializeComponent();
        }
    }
}
