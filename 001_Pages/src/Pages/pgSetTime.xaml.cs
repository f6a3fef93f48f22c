/*
 * A Shell page that receives a comma-separated time value through the "tv" query parameter, splits
 * it into seven bound fields for editing, and sends the rejoined string back when navigating up.
 * Setting tv fills the fields, OnAppearing binds the page to itself so the XAML sees them, the set
 * button rebuilds the string in the same field order, and reset blanks only the time parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Runtime.CompilerServices;

namespace D6500.Pages
{
    [QueryProperty(nameof(tv), nameof(tv))]
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public  partial class pgSetTime : ContentPage
    {
        string _tv = "";
        public string tv
        {
            get
            {
                return _tv;
            }
            set
            {
                // Percent-encoding from the query string is decoded and null becomes empty; the
                // decoded text is stored even when it does not split into enough parts.
                _tv = (System.Uri.UnescapeDataString(value ?? string.Empty));
                OnPropertyChanged("tv");
                string[] b = _tv.Split(',');
                // With fewer than seven parts the previous field values stay as they were, and
                // parts past the seventh are ignored; for example "T,3,0,1,20,5,50" gives pType
                // "T", Tnum "3", Days "0", Hours "1", Minutes "20", Seconds "5" and hSec "50".
                if (b.Length < 7)  return;

                pType = b[0];
                Tnum = b[1];
                Days = b[2];
                Hours = b[3];
                Minutes = b[4];
                Seconds = b[5];
                hSec = b[6];
                // Any type other than exactly "T" gets the reload title.
                pTitle = (pType == "T" ? "Set Elapsed Time" : "Set Reload Time");
            }
        }



        string _pType;
        public string pType
        {
            get
            {
                return _pType;
            }
            set
            {
                // The change event is raised only when the value actually differs, which is the
                // pattern all the bound properties below follow.
                if (value != _pType)
                {
                    _pType = value;
                    OnPropertyChanged("pType");
                }
            }
        }

        /// <summary>
        /// This title shows until a tv value with at least seven parts arrives.
        /// </summary>
        string _pTitle = "Set Elapsed Time";
        public string pTitle
        {
            get
            {
                return _pTitle;
            }
            set
            {
                if (value != _pTitle)
                {
                    _pTitle = value;
                    OnPropertyChanged("pTitle");
                }
            }
        }

        string _tnum;
        public string Tnum
        {
            get
            {
                return _tnum;
            }
            set
            {
                if (value != _tnum)
                {
                    _tnum = value;
                    OnPropertyChanged("Tnum");
                }
            }
        }

        string _days;
        public string Days
        {
            get
            {
                return _days;
            }
            set
            {
                if (value != _days)
                {
                    _days = value;
                    OnPropertyChanged("Days");
                }
            }
        }
        string _hours;
        public string Hours
        {
            get
            {
                return _hours;
            }
            set
            {
                if (value != _hours)
                {
                    _hours = value;
                    OnPropertyChanged("Hours");
                }
            }
        }
        string _minutes;
        public string Minutes
        {
            get
            {
                return _minutes;
            }
            set
            {
                if (value != _minutes)
                {
                    _minutes = value;
                    OnPropertyChanged("Minutes");
                }
            }
        }
        string _seconds;
        public string Seconds
        {
            get
            {
                return _seconds;
            }
            set
            {
                if (value != _seconds)
                {
                    _seconds = value;
                    OnPropertyChanged("Seconds");
                }
            }
        }
        string _hSec;
        public string hSec
        {
            get
            {
                return _hSec;
            }
            set
            {
                if (value != _hSec)
                {
                    _hSec = value;
                    OnPropertyChanged("hSec");
                }
            }
        }



        // =====================================================================================
        public pgSetTime()
        {
            InitializeComponent();
         
        }

        protected override void OnAppearing()
        {
            // The page is its own binding context, so the XAML bindings resolve against the
            // properties above.
            BindingContext = this;

        }
        async void btnSetTime_Tapped(object sender, EventArgs e)
        {
            List<string> timeParms = new List<string>();
            timeParms.Add(pType);
            timeParms.Add(Tnum);
            timeParms.Add(Days);
            timeParms.Add(Hours);
            timeParms.Add(Minutes);
            timeParms.Add(Seconds);
            timeParms.Add(hSec);
            // The order matches the split in the tv setter, so the string round-trips; fields
            // cleared by reset become empty slots, as in "T,3,,,,,".
            string timeString = string.Join(",", timeParms);
            // ".." goes back one level and hands the joined string to that page as its tv query
            // value.
            await Shell.Current.GoToAsync($"..?tv={timeString}");
        }
        void btnReset_Tapped(object sender, EventArgs e)
        {
            // pType and Tnum are kept, so a later set still sends the same type and number with
            // empty time parts.
            Days = "";
            Hours = "";
            Minutes = "";
            Seconds = "";
            hSec = "";

        }



    }
}
