/*
 * Builds the direct-message chat page's visual tree in code. InitializeComponent creates every
 * named control, registers it in the page's name scope, and lays out a five-row grid: header,
 * message list with its overlays, quote bar, edit bar, and a bottom row shared by the selection
 * bar and the composer. Colors, brushes and styles are fixed at build time through
 * FindStaticResource, while font sizes are set as dynamic resources, so later changes to those
 * keys still reach the controls. CreateMessageRow and CreateReactionChip are the item templates
 * for the message list and for each message's reactions, and they bind to properties of the item
 * they show. User gestures and clicks are routed to the page's On… handler methods.
 */
using System.Collections.Generic;
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace EucAppProject.Mobile.Pages
{
    public partial class DmChatPage : ContentPage
    {
        // Поля элементов, которые строит InitializeComponent ниже (как их объявил бы XAML).
        private WheelSpinner Busy;
        private Image ChatBgImage;
        /// <summary>
        /// Shares grid row 4 with SelectBar, so both sit in the same cell. SelectBar starts hidden,
        /// so the composer shows by default.
        /// </summary>
        private Grid ComposerRow;
        /// <summary>
        /// The badge's bottom edge is 44 above the message area's bottom, while DownButton spans 8
        /// to 52 from that edge. The badge therefore overlaps the button's upper part, and it is
        /// input-transparent so taps still reach the button.
        /// </summary>
        private Border DownBadge;
        private Label DownBadgeText;
        private Border DownButton;
        private Border EditBar;
        private Label EmptyLabel;
        /// <summary>
        /// Starts hidden in the same cell as HeaderInitial. It is added after the initial, so once
        /// shown it covers the "?" letter. Taps on the avatar and on the title both go to
        /// OnTitleTapped.
        /// </summary>
        private Image HeaderAvatar;
        private Label HeaderInitial;
        /// <summary>
        /// Added to the root grid after the content grid, so it draws above the whole page content.
        /// </summary>
        private ChatMenu Menu;
        private Entry MessageEntry;
        private CollectionView MessagesView;
        private Button MoreButton;
        private Border QuoteBar;
        private Label QuoteNick;
        private Label QuotePreview;
        /// <summary>
        /// Starts at the header row with a span reaching past the grid's five rows, and is
        /// top-aligned. It is input-transparent, so it never blocks touches on the controls beneath
        /// it.
        /// </summary>
        private SafetyWaveOverlay SafetyWave;
        private Border SelectBar;
        private Label SelectCount;
        private Button SelectDeleteButton;
        private Button SendButton;
        private Label SubLabel;
        private Label TitleLabel;

        /// <summary>
        /// Looks in the page's own Resources first, then the application's, so a page entry
        /// overrides an app entry with the same key. The value is read once, so later resource
        /// changes do not reach controls set this way.
        /// </summary>
        private object FindStaticResource(string key)
        {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            // With no current application this check fails and control falls through to the throw.
            if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                return value;
            // A missing key aborts InitializeComponent or the item template that asked for it, and
            // the message names the key.
            throw new KeyNotFoundException($"StaticResource not found for key {key}");
        }

        /// <summary>
        /// Resolves a translation key through TExtension with no service provider and returns a
        /// plain string. Controls therefore keep the text from build time.
        /// </summary>
        private static string Localized(string key)
        {
            return new TExtension { Key = key }.ProvideValue(null);
        }

        /// <summary>
        /// Returns a new shape on each call, so no two controls share one. A radius of half the
        /// size gives a circle: 38 with 19, 44 with 22, 46 with 23.
        /// </summary>
        private static IShape Rounded(double radius)
        {
            return new RoundRectangle { CornerRadius = new CornerRadius(radius) };
        }

        /// <summary>
        /// Creates all named controls first and registers them in the page's name scope, reusing an
        /// existing scope, before any layout is built. Rows are header (Auto), messages (Star,
        /// taking the leftover height), quote bar, edit bar and the bottom row. In the messages
        /// cell, children stack in the order they are added. The spinner and badge draw over the
        /// list, and the empty label sits above it but is input-transparent. The entry's Completed
        /// event and the send button's Clicked event share OnSendClicked, so the keyboard's send
        /// key and the button act alike.
        /// </summary>
        private void InitializeComponent()
        {
            HeaderInitial = new Label();
            HeaderAvatar = new Image();
            TitleLabel = new Label();
            SubLabel = new Label();
            MoreButton = new Button();
            ChatBgImage = new Image();
            MessagesView = new CollectionView();
            EmptyLabel = new Label();
            DownButton = new Border();
            DownBadge = new Border();
            DownBadgeText = new Label();
            Busy = new WheelSpinner();
            QuoteBar = new Border();
            QuoteNick = new Label();
            QuotePreview = new Label();
            EditBar = new Border();
            SelectBar = new Border();
            SelectCount = new Label();
            SelectDeleteButton = new Button();
            ComposerRow = new Grid();
            MessageEntry = new Entry();
            SendButton = new Button();
            SafetyWave = new SafetyWaveOverlay();
            Menu = new ChatMenu();

            var scope = NameScope.GetNameScope(this) ?? new NameScope();
            NameScope.SetNameScope(this, scope);
            scope.RegisterName("HeaderInitial", HeaderInitial);
            scope.RegisterName("HeaderAvatar", HeaderAvatar);
            scope.RegisterName("TitleLabel", TitleLabel);
            scope.RegisterName("SubLabel", SubLabel);
            scope.RegisterName("MoreButton", MoreButton);
            scope.RegisterName("ChatBgImage", ChatBgImage);
            scope.RegisterName("MessagesView", MessagesView);
            scope.RegisterName("EmptyLabel", EmptyLabel);
            scope.RegisterName("DownButton", DownButton);
            scope.RegisterName("DownBadge", DownBadge);
            scope.RegisterName("DownBadgeText", DownBadgeText);
            scope.RegisterName("Busy", Busy);
            scope.RegisterName("QuoteBar", QuoteBar);
            scope.RegisterName("QuoteNick", QuoteNick);
            scope.RegisterName("QuotePreview", QuotePreview);
            scope.RegisterName("EditBar", EditBar);
            scope.RegisterName("SelectBar", SelectBar);
            scope.RegisterName("SelectCount", SelectCount);
            scope.RegisterName("SelectDeleteButton", SelectDeleteButton);
            scope.RegisterName("ComposerRow", ComposerRow);
            scope.RegisterName("MessageEntry", MessageEntry);
            scope.RegisterName("SendButton", SendButton);
            scope.RegisterName("SafetyWave", SafetyWave);
            scope.RegisterName("Menu", Menu);

            SetValue(VisualElement.BackgroundProperty, FindStaticResource("BrushPageBg"));

            var rootGrid = new Grid();
            var contentGrid = new Grid
            {
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Star),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)),
                Padding = new Thickness(14, 40, 14, 12),
                RowSpacing = 8
            };

            // Header
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8
            };
            Grid.SetRow(header, 0);

            var backButton = new Button
            {
                Text = "‹",
                HorizontalOptions = LayoutOptions.Start
            };
            Grid.SetColumn(backButton, 0);
            backButton.Clicked += OnBackClicked;
            backButton.SetValue(VisualElement.StyleProperty, FindStaticResource("BackButton"));
            header.Children.Add(backButton);

            var avatarBorder = new Border
            {
                WidthRequest = 38,
                HeightRequest = 38,
                StrokeThickness = 1.5,
                StrokeShape = Rounded(19),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(avatarBorder, 1);
            avatarBorder.SetValue(VisualElement.BackgroundProperty, FindStaticResource("BrushCardTeal"));
            avatarBorder.SetValue(Border.StrokeProperty, FindStaticResource("Accent"));
            var avatarTap = new TapGestureRecognizer();
            avatarTap.Tapped += OnTitleTapped;
            avatarBorder.GestureRecognizers.Add(avatarTap);

            var avatarGrid = new Grid();
            HeaderInitial.Text = "?";
            HeaderInitial.SetValue(Label.TextColorProperty, FindStaticResource("AccentBright"));
            HeaderInitial.FontAttributes = FontAttributes.Bold;
            HeaderInitial.FontSize = 15;
            HeaderInitial.HorizontalOptions = LayoutOptions.Center;
            HeaderInitial.VerticalOptions = LayoutOptions.Center;
            avatarGrid.Children.Add(HeaderInitial);

            HeaderAvatar.IsVisible = false;
            HeaderAvatar.Aspect = Aspect.AspectFill;
            HeaderAvatar.HorizontalOptions = LayoutOptions.Fill;
            HeaderAvatar.VerticalOptions = LayoutOptions.Fill;
            avatarGrid.Children.Add(HeaderAvatar);
            avatarBorder.Content = avatarGrid;
            header.Children.Add(avatarBorder);

            var titleStack = new VerticalStackLayout
            {
                Spacing = 0,
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(titleStack, 2);
            var titleTap = new TapGestureRecognizer();
            titleTap.Tapped += OnTitleTapped;
            titleStack.GestureRecognizers.Add(titleTap);

            TitleLabel.SetValue(VisualElement.StyleProperty, FindStaticResource("HeaderTitle"));
            TitleLabel.Text = Localized("tab.people.dm");
            TitleLabel.HorizontalOptions = LayoutOptions.Start;
            TitleLabel.LineBreakMode = LineBreakMode.TailTruncation;
            TitleLabel.MaxLines = 1;
            titleStack.Children.Add(TitleLabel);

            SubLabel.Text = "";
            SubLabel.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
            SubLabel.FontSize = 12;
            SubLabel.LineBreakMode = LineBreakMode.TailTruncation;
            SubLabel.MaxLines = 1;
            SubLabel.IsVisible = false;
            titleStack.Children.Add(SubLabel);
            header.Children.Add(titleStack);

            Grid.SetColumn(MoreButton, 3);
            MoreButton.Text = "⋮";
            MoreButton.FontSize = 22;
            MoreButton.BackgroundColor = Colors.Transparent;
            MoreButton.SetValue(Button.TextColorProperty, FindStaticResource("TextMuted"));
            MoreButton.WidthRequest = 44;
            MoreButton.HeightRequest = 44;
            MoreButton.Padding = new Thickness(0);
            MoreButton.VerticalOptions = LayoutOptions.Center;
            SemanticProperties.SetDescription(MoreButton, Localized("dm.more.desc"));
            MoreButton.Clicked += OnMoreClicked;
            header.Children.Add(MoreButton);
            contentGrid.Children.Add(header);

            // Messages area
            var messagesGrid = new Grid();
            Grid.SetRow(messagesGrid, 1);

            ChatBgImage.Source = ImageSource.FromFile("chat_bg.png");
            ChatBgImage.Aspect = Aspect.AspectFill;
            ChatBgImage.InputTransparent = true;
            ChatBgImage.HorizontalOptions = LayoutOptions.Fill;
            ChatBgImage.VerticalOptions = LayoutOptions.Fill;
            messagesGrid.Children.Add(ChatBgImage);

            MessagesView.BackgroundColor = Colors.Transparent;
            MessagesView.Background = new SolidColorBrush(Colors.Transparent);
            MessagesView.ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepItemsInView;
            MessagesView.ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems;
            MessagesView.VerticalScrollBarVisibility = ScrollBarVisibility.Never;
            MessagesView.ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                SnapPointsType = SnapPointsType.None,
                SnapPointsAlignment = SnapPointsAlignment.Start
            };
            MessagesView.ItemTemplate = new DataTemplate(CreateMessageRow);
            messagesGrid.Children.Add(MessagesView);

            EmptyLabel.Text = Localized("dm.chat.empty");
            EmptyLabel.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
            EmptyLabel.SetDynamicResource(Label.FontSizeProperty, "FsMenuTitle");
            EmptyLabel.InputTransparent = true;
            EmptyLabel.HorizontalOptions = LayoutOptions.Center;
            EmptyLabel.VerticalOptions = LayoutOptions.Start;
            EmptyLabel.Margin = new Thickness(0, 40, 0, 0);
            messagesGrid.Children.Add(EmptyLabel);

            DownButton.IsVisible = false;
            DownButton.HorizontalOptions = LayoutOptions.End;
            DownButton.VerticalOptions = LayoutOptions.End;
            DownButton.Margin = new Thickness(0, 0, 4, 8);
            DownButton.WidthRequest = 44;
            DownButton.HeightRequest = 44;
            DownButton.StrokeShape = Rounded(22);
            DownButton.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("SurfaceRaised"));
            DownButton.SetValue(Border.StrokeProperty, FindStaticResource("BorderIdle"));
            DownButton.StrokeThickness = 1;
            var downTap = new TapGestureRecognizer();
            downTap.Tapped += OnDownTapped;
            DownButton.GestureRecognizers.Add(downTap);
            messagesGrid.Children.Add(DownButton);

            DownBadge.IsVisible = false;
            DownBadge.InputTransparent = true;
            DownBadge.HorizontalOptions = LayoutOptions.End;
            DownBadge.VerticalOptions = LayoutOptions.End;
            DownBadge.Margin = new Thickness(0, 0, 0, 44);
            DownBadge.Padding = new Thickness(6, 1);
            DownBadge.MinimumWidthRequest = 20;
            DownBadge.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Accent"));
            DownBadge.StrokeThickness = 0;
            DownBadge.StrokeShape = Rounded(9);
            DownBadgeText.Text = "";
            DownBadgeText.SetValue(Label.TextColorProperty, FindStaticResource("AccentInk"));
            DownBadgeText.FontSize = 11;
            DownBadgeText.FontAttributes = FontAttributes.Bold;
            DownBadgeText.HorizontalOptions = LayoutOptions.Center;
            DownBadge.Content = DownBadgeText;
            messagesGrid.Children.Add(DownBadge);

            Busy.WidthRequest = 84;
            Busy.HeightRequest = 84;
            Busy.HorizontalOptions = LayoutOptions.Center;
            Busy.VerticalOptions = LayoutOptions.Center;
            Busy.IsVisible = false;
            messagesGrid.Children.Add(Busy);
            contentGrid.Children.Add(messagesGrid);

            // Quote bar
            Grid.SetRow(QuoteBar, 2);
            QuoteBar.IsVisible = false;
            QuoteBar.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("SurfaceRaised"));
            QuoteBar.SetValue(Border.StrokeProperty, FindStaticResource("AccentDim"));
            QuoteBar.StrokeThickness = 1;
            QuoteBar.StrokeShape = Rounded(10);
            QuoteBar.Padding = new Thickness(10, 6);

            var quoteGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(3)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8
            };
            var quoteAccent = new BoxView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(quoteAccent, 0);
            quoteAccent.SetValue(BoxView.ColorProperty, FindStaticResource("Accent"));
            quoteGrid.Children.Add(quoteAccent);

            var quoteStack = new VerticalStackLayout { Spacing = 0 };
            Grid.SetColumn(quoteStack, 1);
            QuoteNick.Text = Localized("chat.reply_label");
            QuoteNick.SetValue(Label.TextColorProperty, FindStaticResource("Accent"));
            QuoteNick.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            quoteStack.Children.Add(QuoteNick);

            QuotePreview.Text = "";
            QuotePreview.SetValue(Label.TextColorProperty, FindStaticResource("TextMuted"));
            QuotePreview.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            QuotePreview.LineBreakMode = LineBreakMode.TailTruncation;
            QuotePreview.MaxLines = 1;
            quoteStack.Children.Add(QuotePreview);
            quoteGrid.Children.Add(quoteStack);

            var clearQuoteButton = new Button
            {
                Text = "✕",
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(6, 0)
            };
            Grid.SetColumn(clearQuoteButton, 2);
            clearQuoteButton.SetValue(Button.TextColorProperty, FindStaticResource("TextMuted"));
            clearQuoteButton.Clicked += OnClearQuoteClicked;
            quoteGrid.Children.Add(clearQuoteButton);
            QuoteBar.Content = quoteGrid;
            contentGrid.Children.Add(QuoteBar);

            // Edit bar
            Grid.SetRow(EditBar, 3);
            EditBar.IsVisible = false;
            EditBar.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("SurfaceRaised"));
            EditBar.SetValue(Border.StrokeProperty, FindStaticResource("AccentWarm"));
            EditBar.StrokeThickness = 1;
            EditBar.StrokeShape = Rounded(10);
            EditBar.Padding = new Thickness(10, 6);

            var editGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(3)),
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 8
            };
            var editAccent = new BoxView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetColumn(editAccent, 0);
            editAccent.SetValue(BoxView.ColorProperty, FindStaticResource("AccentWarm"));
            editGrid.Children.Add(editAccent);

            var editingLabel = new Label
            {
                Text = Localized("chat.editing"),
                VerticalOptions = LayoutOptions.Center
            };
            Grid.SetColumn(editingLabel, 1);
            editingLabel.SetValue(Label.TextColorProperty, FindStaticResource("AccentWarm"));
            editingLabel.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            editGrid.Children.Add(editingLabel);

            var clearEditButton = new Button
            {
                Text = "✕",
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(6, 0)
            };
            Grid.SetColumn(clearEditButton, 2);
            clearEditButton.SetValue(Button.TextColorProperty, FindStaticResource("TextMuted"));
            clearEditButton.Clicked += OnClearEditClicked;
            editGrid.Children.Add(clearEditButton);
            EditBar.Content = editGrid;
            contentGrid.Children.Add(EditBar);

            // Selection bar
            Grid.SetRow(SelectBar, 4);
            SelectBar.IsVisible = false;
            SelectBar.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("SurfaceRaised"));
            SelectBar.SetValue(Border.StrokeProperty, FindStaticResource("AccentDim"));
            SelectBar.StrokeThickness = 1;
            SelectBar.StrokeShape = Rounded(23);
            SelectBar.Padding = new Thickness(14, 0);
            SelectBar.MinimumHeightRequest = 46;

            var selectGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(GridLength.Star),
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Auto)),
                ColumnSpacing = 6
            };
            Grid.SetColumn(SelectCount, 0);
            SelectCount.Text = "";
            SelectCount.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
            SelectCount.SetDynamicResource(Label.FontSizeProperty, "FsBody");
            SelectCount.VerticalOptions = LayoutOptions.Center;
            selectGrid.Children.Add(SelectCount);

            var selectCancelButton = new Button
            {
                Text = Localized("common.cancel"),
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(10, 0)
            };
            Grid.SetColumn(selectCancelButton, 1);
            selectCancelButton.SetValue(Button.TextColorProperty, FindStaticResource("TextMuted"));
            selectCancelButton.Clicked += OnSelectCancelClicked;
            selectGrid.Children.Add(selectCancelButton);

            Grid.SetColumn(SelectDeleteButton, 2);
            SelectDeleteButton.Text = Localized("common.delete");
            SelectDeleteButton.BackgroundColor = Colors.Transparent;
            SelectDeleteButton.SetValue(Button.TextColorProperty, FindStaticResource("Red"));
            SelectDeleteButton.FontAttributes = FontAttributes.Bold;
            SelectDeleteButton.Padding = new Thickness(10, 0);
            SelectDeleteButton.IsEnabled = false;
            SelectDeleteButton.Clicked += OnSelectDeleteClicked;
            selectGrid.Children.Add(SelectDeleteButton);
            SelectBar.Content = selectGrid;
            contentGrid.Children.Add(SelectBar);

            // Composer
            Grid.SetRow(ComposerRow, 4);
            ComposerRow.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto));
            ComposerRow.ColumnSpacing = 8;

            var entryBorder = new Border
            {
                StrokeThickness = 1,
                StrokeShape = Rounded(23),
                Padding = new Thickness(14, 0),
                MinimumHeightRequest = 46
            };
            Grid.SetColumn(entryBorder, 0);
            entryBorder.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Surface"));
            entryBorder.SetValue(VisualElement.BackgroundProperty, FindStaticResource("BrushCard"));
            entryBorder.SetValue(Border.StrokeProperty, FindStaticResource("BorderIdle"));

            MessageEntry.SetValue(VisualElement.StyleProperty, FindStaticResource("Input"));
            MessageEntry.Placeholder = Localized("chat.entry_hint");
            MessageEntry.ReturnType = ReturnType.Send;
            MessageEntry.VerticalOptions = LayoutOptions.Center;
            MessageEntry.Focused += OnMessageEntryFocused;
            MessageEntry.Completed += OnSendClicked;
            MessageEntry.TextChanged += OnMessageTextChanged;
            entryBorder.Content = MessageEntry;
            ComposerRow.Children.Add(entryBorder);

            Grid.SetColumn(SendButton, 1);
            SendButton.Text = "➤";
            SendButton.WidthRequest = 46;
            SendButton.HeightRequest = 46;
            SendButton.CornerRadius = 23;
            SendButton.Padding = new Thickness(0);
            SendButton.FontSize = 18;
            SendButton.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("Accent"));
            SendButton.SetValue(Button.TextColorProperty, FindStaticResource("AccentInk"));
            SendButton.VerticalOptions = LayoutOptions.Center;
            SendButton.Clicked += OnSendClicked;
            ComposerRow.Children.Add(SendButton);
            contentGrid.Children.Add(ComposerRow);

            Grid.SetRow(SafetyWave, 0);
            Grid.SetRowSpan(SafetyWave, 99);
            SafetyWave.VerticalOptions = LayoutOptions.Start;
            SafetyWave.InputTransparent = true;
            contentGrid.Children.Add(SafetyWave);

            rootGrid.Children.Add(contentGrid);
            rootGrid.Children.Add(Menu);
            Content = rootGrid;
        }

        /// <summary>
        /// Factory for MessagesView's DataTemplate. Each call builds a fresh tree whose bindings
        /// resolve against the message item it displays. The stack holds a day header, then an
        /// unread divider, then the message row, and the first two are shown only when their bound
        /// flags are set.
        /// </summary>
        private object CreateMessageRow()
        {
            var root = new VerticalStackLayout { Spacing = 0 };
            // Each row gets its own scope, so the name "Bubble" can be registered in every row
            // without clashing with the page's names or with other rows.
            INameScope rowScope = new NameScope();
            NameScope.SetNameScope(root, rowScope);

            // Day header
            var dayHeader = new Border
            {
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 8, 0, 4),
                Padding = new Thickness(10, 3),
                StrokeThickness = 0,
                StrokeShape = Rounded(10)
            };
            dayHeader.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasDayHeader"));
            dayHeader.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("MapPanel"));
            var dayLabel = new Label { FontSize = 12 };
            dayLabel.SetBinding(Label.TextProperty, new Binding("DayHeader"));
            dayLabel.SetValue(Label.TextColorProperty, FindStaticResource("Soft"));
            dayHeader.Content = dayLabel;
            root.Children.Add(dayHeader);

            // Unread header
            var unreadHeader = new Border
            {
                InputTransparent = true,
                Margin = new Thickness(0, 6, 0, 4),
                Padding = new Thickness(0, 4),
                StrokeThickness = 0
            };
            // Bound with no converter, so the item's UnreadHeader value is used directly as the
            // visibility flag.
            unreadHeader.SetBinding(VisualElement.IsVisibleProperty, new Binding("UnreadHeader"));
            unreadHeader.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("MapPanel"));
            var unreadLabel = new Label
            {
                Text = Localized("chat.unread"),
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center
            };
            unreadLabel.SetValue(Label.TextColorProperty, FindStaticResource("AccentBright"));
            unreadHeader.Content = unreadLabel;
            root.Children.Add(unreadHeader);

            // Message row
            var row = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star))
            };
            // Padding comes from the item, so each message sets its own spacing.
            row.SetBinding(Microsoft.Maui.Controls.Layout.PaddingProperty, new Binding("RowPadding"));

            // Highlight tints the row with AccentWash, and IsSelected tints it with AccentMark;
            // both compare the bound value with "True".
            var highlightTrigger = new DataTrigger(typeof(Grid)) { Binding = new Binding("Highlight"), Value = "True" };
            highlightTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindStaticResource("AccentWash") });
            row.Triggers.Add(highlightTrigger);

            var selectedRowTrigger = new DataTrigger(typeof(Grid)) { Binding = new Binding("IsSelected"), Value = "True" };
            selectedRowTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindStaticResource("AccentMark") });
            row.Triggers.Add(selectedRowTrigger);

            // Added before the bubble, so it sits behind it at the row's right end. Its opacity
            // follows SwipeProgress: 0 hides it, 1 shows it fully, and values between fade it in
            // as the bubble is swiped.
            var replyIcon = new LineIcon("reply", new Color(0.43137255f, 0.90588236f, 0.7176471f, 1f), 22d, 1.8)
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            replyIcon.SetBinding(VisualElement.OpacityProperty, new Binding("SwipeProgress"));
            row.Children.Add(replyIcon);

            var bubble = new ChatBubble
            {
                HorizontalOptions = LayoutOptions.Start,
                MaximumWidthRequest = 300,
                StrokeThickness = 0,
                StrokeShape = Rounded(16),
                Padding = new Thickness(12, 8)
            };
            // Registered under "Bubble" in the row's own scope, so it can be found by that name
            // from its row.
            rowScope.RegisterName("Bubble", bubble);
            bubble.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("SurfaceRaised"));
            // Stroke equals the fill and thickness is 0, so no outline shows unless the selection
            // trigger changes both.
            bubble.SetValue(Border.StrokeProperty, FindStaticResource("SurfaceRaised"));
            bubble.LongPressed += OnBubbleLongPressed;
            bubble.DoubleTapped += OnBubbleDoubleTapped;
            bubble.SwipedToReply += OnBubbleSwiped;
            bubble.Tapped += OnBubbleTapped;

            // For the user's own messages the bubble moves to the right and uses AccentChip for
            // both fill and stroke, which keeps the outline invisible.
            var mineTrigger = new DataTrigger(typeof(Border)) { Binding = new Binding("IsMine"), Value = "True" };
            mineTrigger.Setters.Add(new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.End });
            mineTrigger.Setters.Add(new Setter { Property = VisualElement.BackgroundColorProperty, Value = FindStaticResource("AccentChip") });
            mineTrigger.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = FindStaticResource("AccentChip") });
            bubble.Triggers.Add(mineTrigger);

            // Selection gives the bubble a 2-unit Accent outline, so a selected message stands out
            // even when its row tint is hidden behind the bubble.
            var selectedBubbleTrigger = new DataTrigger(typeof(Border)) { Binding = new Binding("IsSelected"), Value = "True" };
            selectedBubbleTrigger.Setters.Add(new Setter { Property = Border.StrokeProperty, Value = FindStaticResource("Accent") });
            selectedBubbleTrigger.Setters.Add(new Setter { Property = Border.StrokeThicknessProperty, Value = 2d });
            bubble.Triggers.Add(selectedBubbleTrigger);

            // Contents stack top to bottom: reply quote, message text, reactions, then the
            // right-aligned footer.
            var bubbleStack = new VerticalStackLayout { Spacing = 3 };

            // Reply quote
            var replyQuote = new Border
            {
                StrokeThickness = 0,
                StrokeShape = Rounded(6),
                Padding = new Thickness(8, 4),
                Margin = new Thickness(0, 0, 0, 4)
            };
            replyQuote.SetValue(VisualElement.BackgroundColorProperty, FindStaticResource("AccentChipDeep"));
            // Whether the quote block appears depends only on ReplyPreview, passed through the
            // NotNull resource converter. ReplyNick does not affect it.
            replyQuote.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("ReplyPreview", converter: (IValueConverter)FindStaticResource("NotNull")));
            var quoteTap = new TapGestureRecognizer();
            quoteTap.Tapped += OnQuoteTapped;
            replyQuote.GestureRecognizers.Add(quoteTap);

            // A 2-unit accent column spans both rows. The nick sits in row 0 and the one-line,
            // truncated preview in row 1.
            var replyGrid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitionCollection(
                    new ColumnDefinition(new GridLength(2)),
                    new ColumnDefinition(GridLength.Star)),
                ColumnSpacing = 6,
                RowDefinitions = new RowDefinitionCollection(
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto))
            };
            var replyAccent = new BoxView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetRowSpan(replyAccent, 2);
            Grid.SetColumn(replyAccent, 0);
            replyAccent.SetValue(BoxView.ColorProperty, FindStaticResource("AccentBright"));
            replyGrid.Children.Add(replyAccent);

            var replyNick = new Label { FontAttributes = FontAttributes.Bold };
            Grid.SetRow(replyNick, 0);
            Grid.SetColumn(replyNick, 1);
            replyNick.SetBinding(Label.TextProperty, new Binding("ReplyNick"));
            replyNick.SetValue(Label.TextColorProperty, FindStaticResource("AccentBright"));
            replyNick.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            replyGrid.Children.Add(replyNick);

            var replyPreview = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            Grid.SetRow(replyPreview, 1);
            Grid.SetColumn(replyPreview, 1);
            replyPreview.SetBinding(Label.TextProperty, new Binding("ReplyPreview"));
            replyPreview.SetValue(Label.TextColorProperty, FindStaticResource("AccentBright"));
            replyPreview.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            replyGrid.Children.Add(replyPreview);
            replyQuote.Content = replyGrid;
            bubbleStack.Children.Add(replyQuote);

            // Message text
            var messageText = new Label();
            messageText.SetBinding(Label.TextProperty, new Binding("Text"));
            messageText.SetValue(Label.TextColorProperty, FindStaticResource("TextPrimary"));
            messageText.SetDynamicResource(Label.FontSizeProperty, "FsBody");
            bubbleStack.Children.Add(messageText);

            // Reactions
            var reactions = new FlexLayout
            {
                Wrap = FlexWrap.Wrap,
                Direction = FlexDirection.Row
            };
            // Each reaction item is built by CreateReactionChip. Visibility runs the same
            // Reactions value through NotNull, and chips wrap onto new lines when the bubble's 300
            // maximum width is reached.
            reactions.SetBinding(BindableLayout.ItemsSourceProperty, new Binding("Reactions"));
            reactions.SetBinding(VisualElement.IsVisibleProperty,
                new Binding("Reactions", converter: (IValueConverter)FindStaticResource("NotNull")));
            BindableLayout.SetItemTemplate(reactions, new DataTemplate(CreateReactionChip));
            bubbleStack.Children.Add(reactions);

            // Footer
            var footer = new HorizontalStackLayout
            {
                Spacing = 6,
                HorizontalOptions = LayoutOptions.End
            };
            var editedLabel = new Label
            {
                Text = Localized("chat.edited"),
                FontSize = 11
            };
            editedLabel.SetValue(Label.TextColorProperty, FindStaticResource("TextFaint"));
            // The edited marker appears only when IsEdited is true.
            editedLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsEdited"));
            footer.Children.Add(editedLabel);

            var stampLabel = new Label { FontSize = 11 };
            stampLabel.SetBinding(Label.TextProperty, new Binding("Stamp"));
            stampLabel.SetValue(Label.TextColorProperty, FindStaticResource("TextFaint"));
            // Own-message timestamps switch from TextFaint to AccentBright to match the tick
            // marks.
            var mineStampTrigger = new DataTrigger(typeof(Label)) { Binding = new Binding("IsMine"), Value = "True" };
            mineStampTrigger.Setters.Add(new Setter { Property = Label.TextColorProperty, Value = FindStaticResource("AccentBright") });
            stampLabel.Triggers.Add(mineStampTrigger);
            footer.Children.Add(stampLabel);

            var ticksLabel = new Label { FontSize = 11 };
            ticksLabel.SetBinding(Label.TextProperty, new Binding("Ticks"));
            ticksLabel.SetValue(Label.TextColorProperty, FindStaticResource("AccentBright"));
            // Ticks are hidden unless HasTicks is true, whatever text Ticks holds.
            ticksLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("HasTicks"));
            footer.Children.Add(ticksLabel);
            bubbleStack.Children.Add(footer);

            bubble.Content = bubbleStack;
            row.Children.Add(bubble);
            root.Children.Add(row);
            return root;
        }

        /// <summary>
        /// Template for one reaction item, whose name scope is separate from its message row's. The
        /// label reads as the emoji, a space and the bold count, for example an emoji followed by
        /// "3". Tapping the chip calls OnReactionChipTapped.
        /// </summary>
        private object CreateReactionChip()
        {
            var chip = new Border
            {
                Margin = new Thickness(0, 2, 5, 0),
                Padding = new Thickness(8, 3),
                StrokeShape = Rounded(11),
                StrokeThickness = 1
            };
            NameScope.SetNameScope(chip, new NameScope());
            chip.SetValue(VisualElement.BackgroundProperty, FindStaticResource("BrushChipTeal"));
            chip.SetValue(Border.StrokeProperty, FindStaticResource("Accent"));
            var chipTap = new TapGestureRecognizer();
            chipTap.Tapped += OnReactionChipTapped;
            chip.GestureRecognizers.Add(chipTap);

            var label = new Label();
            label.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            label.SetValue(Label.TextColorProperty, FindStaticResource("AccentBright"));

            var text = new FormattedString();
            var emojiSpan = new Span();
            emojiSpan.SetBinding(Span.TextProperty, new Binding("Emoji"));
            text.Spans.Add(emojiSpan);
            text.Spans.Add(new Span { Text = " " });
            var countSpan = new Span { FontAttributes = FontAttributes.Bold };
            // Count is bound to a text span, so the binding renders the value as text.
            countSpan.SetBinding(Span.TextProperty, new Binding("Count"));
            text.Spans.Add(countSpan);
            label.FormattedText = text;

            chip.Content = label;
            return chip;
        }
    }
}
