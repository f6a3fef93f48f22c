/*
 * Builds the timer page's view tree in code: a header bar, a scrollable area with two identical
 * timer panels split by a separator, and a hidden single-display strip at the bottom.
 * InitializeComponent sets the page's binding context to HAL.MasterDisplay, so the "Name" binding
 * and every path passed to CreateTimerPanel resolve against that object. CreateTimerPanel takes
 * one timer's property paths and handlers, so the same layout serves TIMER 1 and TIMER 2. Static
 * helpers parse grid definition strings, wrap handlers in tap recognizers and look up application
 * resources.
 */
using System;
using Valmezo.CustomControls;
using Valmezo.Converters;
using Valmezo.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Convert = System.Convert;
using TimeSpan = System.TimeSpan;

namespace D6500.Pages;

public partial class pgTimer : ContentPage
{
    /// <summary>
    /// Kept in a field rather than a local, so it is the one element of this layout reachable once
    /// InitializeComponent returns; it starts hidden.
    /// </summary>
    private StackLayout StkSingleIpMode;

    /// <summary>
    /// Root rows "Auto,*,Auto" size the header and the single-display strip to their content and
    /// give the scrolling timers all remaining height. Inside, rows "*,Auto,*" put timer 1 at the
    /// end of the top row and timer 2 at the start of the bottom row, so both sit against the
    /// separator.
    /// </summary>
    private void InitializeComponent()
    {
        SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, true);
        BindingContext = HAL.MasterDisplay;

        var root = new Grid { RowDefinitions = Rows("Auto,*,Auto") };

        var header = new MenuHeaderBar();
        Grid.SetRow(header, 0);
        root.Children.Add(header);

        var timersGrid = new Grid { RowDefinitions = Rows("*,Auto,*") };

        var timer1Panel = CreateTimerPanel("TIMER 1", "IsT1Focused", "T1TimeText", "IsT1CountUp", "IsT1Running", "T1ReloadTimeText",
            ViewTimer1_OnClicked, btnT1Reset_Tapped, T1Time_Tapped, btnT1Direction_Tapped, btnT1StartStop_Tapped, T1ReloadTime_Tapped,
            LayoutOptions.End);
        Grid.SetRow(timer1Panel, 0);
        timersGrid.Children.Add(timer1Panel);

        var separator = new Frame
        {
            BackgroundColor = FindResource<Color>("MainAppColorLight"),
            BorderColor = Color.Transparent,
            HeightRequest = 3,
            Margin = new Thickness(0, 50),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetRow(separator, 1);
        timersGrid.Children.Add(separator);

        var timer2Panel = CreateTimerPanel("TIMER 2", "IsT2Focused", "T2TimeText", "IsT2CountUp", "IsT2Running", "T2ReloadTimeText",
            ViewTimer2_OnClicked, btnT2Reset_Tapped, T2Time_Tapped, btnT2Direction_Tapped, btnT2StartStop_Tapped, T2ReloadTime_Tapped,
            LayoutOptions.Start);
        Grid.SetRow(timer2Panel, 2);
        timersGrid.Children.Add(timer2Panel);

        var scroll = new ScrollView { Content = timersGrid };
        Grid.SetRow(scroll, 1);
        root.Children.Add(scroll);

        StkSingleIpMode = new StackLayout
        {
            HeightRequest = 40,
            HorizontalOptions = LayoutOptions.End,
            IsVisible = false,
            Margin = new Thickness(0),
            Orientation = StackOrientation.Horizontal,
            Padding = new Thickness(5)
        };
        Grid.SetRow(StkSingleIpMode, 2);

        StkSingleIpMode.Children.Add(new Label
        {
            Text = "Single Display Mode: ",
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Center
        });

        var displayNameLabel = new Label { VerticalOptions = LayoutOptions.Center };
        displayNameLabel.SetBinding(Label.TextProperty, "Name");
        StkSingleIpMode.Children.Add(displayNameLabel);

        var cancelLabel = new Label
        {
            Text = "X",
            TextColor = FindResource<Color>("RedDelete_ClearAll"),
            FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)),
            HorizontalOptions = LayoutOptions.EndAndExpand,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            WidthRequest = 50
        };
        cancelLabel.GestureRecognizers.Add(Tap(BtnCancelSingleDisplaySelected_Click));
        StkSingleIpMode.Children.Add(cancelLabel);

        root.Children.Add(StkSingleIpMode);

        Content = root;
    }

    /// <summary>
    /// Each path names a property on the binding context, and each handler is attached to one
    /// control, so the caller decides which timer a panel shows and drives.
    /// </summary>
    private StackLayout CreateTimerPanel(string title, string focusedPath, string timePath, string countUpPath, string runningPath, string reloadTimePath,
        EventHandler viewTimerTapped, EventHandler resetClicked, EventHandler timeTapped, EventHandler directionClicked,
        EventHandler startStopClicked, EventHandler reloadTimeTapped, LayoutOptions verticalOptions)
    {
        // Each row below uses columns "*,265,*": a fixed 265-unit center with the leftover width
        // split evenly between the two sides.
        var panel = new StackLayout { Spacing = 15, VerticalOptions = verticalOptions };

        // Title row with the focus indicator
        var titleGrid = new Grid { ColumnDefinitions = Columns("*,265,*") };

        var unfocusedMark = new Xamarin.Forms.Shapes.Ellipse
        {
            HeightRequest = 30,
            WidthRequest = 30,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Stroke = FindResource<Brush>("BrushMainAppColor"),
            StrokeThickness = 3
        };
        // Both marks share column 0 and the same tap handler; this one binds the focus path
        // through InverseBoolConverter, while the filled mark binds it directly.
        unfocusedMark.SetBinding(VisualElement.IsVisibleProperty, new Binding(focusedPath, converter: new InverseBoolConverter()));
        unfocusedMark.GestureRecognizers.Add(Tap(viewTimerTapped));
        Grid.SetColumn(unfocusedMark, 0);
        titleGrid.Children.Add(unfocusedMark);

        var focusedMark = new Xamarin.Forms.Shapes.Ellipse
        {
            Fill = FindResource<Brush>("BrushMainAppColor"),
            HeightRequest = 30,
            WidthRequest = 30,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Stroke = FindResource<Brush>("BrushMainAppColor"),
            StrokeThickness = 3
        };
        focusedMark.SetBinding(VisualElement.IsVisibleProperty, focusedPath);
        focusedMark.GestureRecognizers.Add(Tap(viewTimerTapped));
        Grid.SetColumn(focusedMark, 0);
        titleGrid.Children.Add(focusedMark);

        var titleLabel = new Label
        {
            FontSize = Device.GetNamedSize(NamedSize.Title, typeof(Label)),
            HorizontalTextAlignment = TextAlignment.Center,
            Text = title,
            VerticalTextAlignment = TextAlignment.Center
        };
        Grid.SetColumn(titleLabel, 1);
        titleGrid.Children.Add(titleLabel);

        panel.Children.Add(titleGrid);

        // Time row with reset and direction buttons
        var timeGrid = new Grid { ColumnDefinitions = Columns("*,265,*") };

        var resetButton = new Button
        {
            HorizontalOptions = LayoutOptions.Center,
            Style = FindResource<Style>("StyleBtnReset")
        };
        resetButton.Clicked += resetClicked;
        Grid.SetColumn(resetButton, 0);
        timeGrid.Children.Add(resetButton);

        var timeLabel = new Label
        {
            FontSize = 32,
            HorizontalOptions = LayoutOptions.CenterAndExpand,
            Margin = new Thickness(0),
            VerticalOptions = LayoutOptions.Center
        };
        // The time text and the reload text are bound one-way from the context; edits go through
        // the tap handlers, not through these labels.
        timeLabel.SetBinding(Label.TextProperty, timePath);

        var timeFrame = new Frame
        {
            BackgroundColor = Color.Transparent,
            BorderColor = FindResource<Color>("MainAppColorLight"),
            CornerRadius = 15,
            Content = timeLabel
        };
        timeFrame.GestureRecognizers.Add(Tap(timeTapped));
        Grid.SetColumn(timeFrame, 1);
        timeGrid.Children.Add(timeFrame);

        var countUpButton = new Button
        {
            HorizontalOptions = LayoutOptions.Center,
            Style = FindResource<Style>("StyleBtnArrowUp")
        };
        // Both arrow buttons share one cell and one handler, so the handler gets the same event
        // whichever arrow the count-up binding shows.
        countUpButton.Clicked += directionClicked;
        countUpButton.SetBinding(VisualElement.IsVisibleProperty, countUpPath);
        Grid.SetColumn(countUpButton, 2);
        timeGrid.Children.Add(countUpButton);

        var countDownButton = new Button
        {
            HorizontalOptions = LayoutOptions.Center,
            Style = FindResource<Style>("StyleBtnArrowDown")
        };
        countDownButton.Clicked += directionClicked;
        countDownButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(countUpPath, converter: new InverseBoolConverter()));
        Grid.SetColumn(countDownButton, 2);
        timeGrid.Children.Add(countDownButton);

        panel.Children.Add(timeGrid);

        // Start/pause, reload time and settings row
        var controlsGrid = new Grid { ColumnDefinitions = Columns("*,265,*") };

        // Star weights split the center column into 17 parts: 6 for the play/pause cell, 1 for the
        // divider and 10 for the reload time.
        var playGrid = new Grid { ColumnDefinitions = Columns("6*,*,10*") };
        Grid.SetColumn(playGrid, 1);

        var pauseButton = new Button { Style = FindResource<Style>("StyleBtnPause") };
        pauseButton.Clicked += startStopClicked;
        // Pause and play overlap in one cell and call the same handler; the running path shows
        // pause directly and play through InverseBoolConverter.
        pauseButton.SetBinding(VisualElement.IsVisibleProperty, runningPath);
        Grid.SetColumn(pauseButton, 0);
        playGrid.Children.Add(pauseButton);

        var playButton = new Button { Style = FindResource<Style>("StyleBtnPlay") };
        playButton.Clicked += startStopClicked;
        playButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(runningPath, converter: new InverseBoolConverter()));
        Grid.SetColumn(playButton, 0);
        playGrid.Children.Add(playButton);

        var divider = new Frame
        {
            BackgroundColor = FindResource<Color>("MainAppColorLight"),
            BorderColor = Color.Transparent,
            HorizontalOptions = LayoutOptions.Center,
            WidthRequest = 3
        };
        Grid.SetColumn(divider, 1);
        playGrid.Children.Add(divider);

        var reloadStack = new StackLayout { HorizontalOptions = LayoutOptions.CenterAndExpand };
        reloadStack.GestureRecognizers.Add(Tap(reloadTimeTapped));
        reloadStack.Children.Add(new Label { Text = "RELOAD TIME" });
        var reloadTimeLabel = new Label();
        reloadTimeLabel.SetBinding(Label.TextProperty, reloadTimePath);
        reloadStack.Children.Add(reloadTimeLabel);
        Grid.SetColumn(reloadStack, 2);
        playGrid.Children.Add(reloadStack);

        controlsGrid.Children.Add(playGrid);

        var settingsButton = new Button
        {
            HorizontalOptions = LayoutOptions.Center,
            Style = FindResource<Style>("StyleBtnSettings")
        };
        // Not passed in as a parameter, so both panels' settings buttons raise the same handler.
        settingsButton.Clicked += TimeOptions_Tapped;
        Grid.SetColumn(settingsButton, 2);
        controlsGrid.Children.Add(settingsButton);

        panel.Children.Add(controlsGrid);

        return panel;
    }

    /// <summary>
    /// Returns a new recognizer per call, so no two elements share one.
    /// </summary>
    private static TapGestureRecognizer Tap(EventHandler handler)
    {
        var tap = new TapGestureRecognizer();
        tap.Tapped += handler;
        return tap;
    }

    /// <summary>
    /// Parses the same syntax as XAML, for example "Auto,*,Auto" yields three rows.
    /// </summary>
    private static RowDefinitionCollection Rows(string definitions)
    {
        return (RowDefinitionCollection)new RowDefinitionCollectionTypeConverter().ConvertFromInvariantString(definitions);
    }

    private static ColumnDefinitionCollection Columns(string definitions)
    {
        return (ColumnDefinitionCollection)new ColumnDefinitionCollectionTypeConverter().ConvertFromInvariantString(definitions);
    }

    private static T FindResource<T>(string key)
    {
        // A missing key yields default(T), null for Brush and Style; a value of another type makes
        // the cast throw.
        return Application.Current.Resources.TryGetValue(key, out var value) ? (T)value : default;
    }
}
