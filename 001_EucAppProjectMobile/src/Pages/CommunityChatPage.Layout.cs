/*
 * Builds the chat page's whole view tree in code: a root grid holds an eight-row content grid plus
 * a ChatMenu overlay. Named elements are stored in fields and registered in the page's name scope.
 * Message and search-result templates bind to item properties. Colours and styles come from
 * LookupResource once, at build time.
 */
using EucAppProject.Mobile.Controls;
using EucAppProject.Mobile.Services;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;

namespace EucAppProject.Mobile.Pages;

public partial class CommunityChatPage : ContentPage
{
    // Поля элементов, которые строит InitializeComponent ниже (как их объявил бы XAML).
    private WheelSpinner Busy;
    private Image ChatBgImage;
    private Border DownBadge;
    private Label DownBadgeText;
    private Border DownButton;
    private Border EditBar;
    private Label EmptyLabel;
    private HorizontalStackLayout HeadIcons;
    private ChatMenu Menu;
    private Entry MessageEntry;
    private CollectionView MessagesView;
    private Border QuoteBar;
    private Label QuoteNick;
    private Label QuotePreview;
    private SafetyWaveOverlay SafetyWave;
    private Border SearchBar;
    private Label SearchEmptyLabel;
    private Entry SearchEntry;
    private Border SearchResultsPanel;
    private CollectionView SearchResultsView;
    private Label SubLabel;
    private Label TitleLabel;
    private HorizontalStackLayout TopicsBar;

    /// <summary>
    /// Name registers each element under its field name and sets StyleId only when none is set yet.
    /// </summary>
    private void InitializeComponent() {
        var nameScope = Microsoft.Maui.Controls.Internals.NameScope.GetNameScope(this) ?? new Microsoft.Maui.Controls.Internals.NameScope();
        Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(this, nameScope);

        void Name(Element element, string name) {
            nameScope.RegisterName(name, element);
            if (element.StyleId == null)
                element.StyleId = name;
        }

        SetStaticResource(this, VisualElement.BackgroundProperty, "BrushPageBg");

        var rootGrid = new Grid();
        var contentGrid = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto)
            },
            Padding = new Thickness(14, 40, 14, 12),
            RowSpacing = 8
        };

        // Header
        var headerGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 4
        };
        Grid.SetRow(headerGrid, 0);

        var backButton = new Button { Text = "‹", HorizontalOptions = LayoutOptions.Start };
        Grid.SetColumn(backButton, 0);
        backButton.Clicked += OnBackClicked;
        SetStaticResource(backButton, VisualElement.StyleProperty, "BackButton");
        headerGrid.Children.Add(backButton);

        var titleStack = new VerticalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        Grid.SetColumn(titleStack, 1);

        TitleLabel = new Label
        {
            Text = Translate("community.one"),
            FontSize = 18,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        Name(TitleLabel, "TitleLabel");
        SetStaticResource(TitleLabel, Label.TextColorProperty, "TextPrimary");
        titleStack.Children.Add(TitleLabel);

        SubLabel = new Label
        {
            Text = "",
            FontSize = 12,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        Name(SubLabel, "SubLabel");
        SetStaticResource(SubLabel, Label.TextColorProperty, "TextMuted");
        titleStack.Children.Add(SubLabel);
        headerGrid.Children.Add(titleStack);

        HeadIcons = new HorizontalStackLayout { Spacing = 0, VerticalOptions = LayoutOptions.Center };
        Name(HeadIcons, "HeadIcons");
        Grid.SetColumn(HeadIcons, 2);
        headerGrid.Children.Add(HeadIcons);
        contentGrid.Children.Add(headerGrid);

        // Search bar
        SearchBar = new Border
        {
            IsVisible = false,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(10, 2)
        };
        Name(SearchBar, "SearchBar");
        Grid.SetRow(SearchBar, 1);
        SetStaticResource(SearchBar, VisualElement.BackgroundColorProperty, "Surface");
        SetStaticResource(SearchBar, VisualElement.BackgroundProperty, "BrushCard");
        SetStaticResource(SearchBar, Border.StrokeProperty, "BorderIdle");

        var searchGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        SearchEntry = new Entry
        {
            Placeholder = Translate("community.chat.search_hint"),
            ReturnType = ReturnType.Search
        };
        Name(SearchEntry, "SearchEntry");
        Grid.SetColumn(SearchEntry, 0);
        SearchEntry.Completed += OnSearchSubmit;
        searchGrid.Children.Add(SearchEntry);

        var searchCloseButton = new Button
        {
            Text = "✕",
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(6, 0)
        };
        Grid.SetColumn(searchCloseButton, 1);
        SetStaticResource(searchCloseButton, Button.TextColorProperty, "TextMuted");
        searchCloseButton.Clicked += OnSearchToggleClicked;
        searchGrid.Children.Add(searchCloseButton);

        SearchBar.Content = searchGrid;
        contentGrid.Children.Add(SearchBar);

        // Topics
        var topicsScroll = new ScrollView
        {
            Orientation = ScrollOrientation.Horizontal,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Never
        };
        Grid.SetRow(topicsScroll, 2);
        TopicsBar = new HorizontalStackLayout { Spacing = 8 };
        Name(TopicsBar, "TopicsBar");
        topicsScroll.Content = TopicsBar;
        contentGrid.Children.Add(topicsScroll);

        // Messages area
        var messagesArea = new Grid();
        Grid.SetRow(messagesArea, 3);

        ChatBgImage = new Image
        {
            Source = ImageSource.FromFile("chat_bg.png"),
            Aspect = Aspect.AspectFill,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        Name(ChatBgImage, "ChatBgImage");
        messagesArea.Children.Add(ChatBgImage);

        MessagesView = new CollectionView
        {
            BackgroundColor = Colors.Transparent,
            Background = Brush.Transparent,
            ItemsUpdatingScrollMode = ItemsUpdatingScrollMode.KeepItemsInView,
            ItemSizingStrategy = ItemSizingStrategy.MeasureAllItems,
            VerticalScrollBarVisibility = ScrollBarVisibility.Never,
            ItemsLayout = new LinearItemsLayout(ItemsLayoutOrientation.Vertical)
            {
                SnapPointsType = SnapPointsType.None,
                SnapPointsAlignment = SnapPointsAlignment.Start
            }
        };
        Name(MessagesView, "MessagesView");

        MessagesView.ItemTemplate = new DataTemplate(() => {
            var row = new VerticalStackLayout { Spacing = 0 };
            Microsoft.Maui.Controls.Internals.INameScope itemScope = new Microsoft.Maui.Controls.Internals.NameScope();
            Microsoft.Maui.Controls.Internals.NameScope.SetNameScope(row, itemScope);

            var dayHeader = new Border
            {
                InputTransparent = true,
                HorizontalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 8, 0, 4),
                Padding = new Thickness(10, 3),
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 10 }
            };
            dayHeader.SetBinding(VisualElement.IsVisibleProperty, "HasDayHeader");
            SetStaticResource(dayHeader, VisualElement.BackgroundColorProperty, "MapPanel");
            var dayLabel = new Label { FontSize = 12 };
            dayLabel.SetBinding(Label.TextProperty, "DayHeader");
            SetStaticResource(dayLabel, Label.TextColorProperty, "Soft");
            dayHeader.Content = dayLabel;
            row.Children.Add(dayHeader);

            var unreadHeader = new Border
            {
                InputTransparent = true,
                Margin = new Thickness(0, 6, 0, 4),
                Padding = new Thickness(0, 4),
                StrokeThickness = 0
            };
            unreadHeader.SetBinding(VisualElement.IsVisibleProperty, "UnreadHeader");
            SetStaticResource(unreadHeader, VisualElement.BackgroundColorProperty, "MapPanel");
            var unreadLabel = new Label
            {
                Text = Translate("chat.unread"),
                FontSize = 12,
                HorizontalOptions = LayoutOptions.Center
            };
            SetStaticResource(unreadLabel, Label.TextColorProperty, "AccentBright");
            unreadHeader.Content = unreadLabel;
            row.Children.Add(unreadHeader);

            var messageGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(GridLength.Auto),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 8
            };
            messageGrid.SetBinding(Microsoft.Maui.Controls.Layout.PaddingProperty, "RowPadding");
            messageGrid.Triggers.Add(new DataTrigger(typeof(Grid))
            {
                Binding = new Binding("Highlight"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = LookupResource("AccentWash") }
                }
            });

            var replyIcon = new LineIcon("reply", new Color(0.43137255f, 0.90588236f, 0.7176471f, 1f), 22d, 1.8)
            {
                HorizontalOptions = LayoutOptions.End,
                VerticalOptions = LayoutOptions.Center,
                Margin = new Thickness(0, 0, 10, 0)
            };
            Grid.SetColumn(replyIcon, 0);
            Grid.SetColumnSpan(replyIcon, 2);
            replyIcon.SetBinding(VisualElement.OpacityProperty, "SwipeProgress");
            messageGrid.Children.Add(replyIcon);

            var avatar = new Border
            {
                WidthRequest = 30,
                HeightRequest = 30,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 15 },
                VerticalOptions = LayoutOptions.End
            };
            Grid.SetColumn(avatar, 0);
            avatar.SetBinding(VisualElement.BackgroundColorProperty, "AvatarBg");
            avatar.SetBinding(VisualElement.IsVisibleProperty, "IsOther");
            avatar.SetBinding(VisualElement.OpacityProperty, "AvatarOpacity");
            var avatarTap = new TapGestureRecognizer();
            avatarTap.Tapped += OnAuthorTapped;
            avatar.GestureRecognizers.Add(avatarTap);
            var initialLabel = new Label
            {
                FontSize = 13,
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.Center,
                VerticalOptions = LayoutOptions.Center
            };
            initialLabel.SetBinding(Label.TextProperty, "Initial");
            initialLabel.SetBinding(Label.TextColorProperty, "AvatarInk");
            avatar.Content = initialLabel;
            messageGrid.Children.Add(avatar);

            var bubble = new ChatBubble
            {
                HorizontalOptions = LayoutOptions.Start,
                MaximumWidthRequest = 300,
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 16 },
                Padding = new Thickness(12, 8)
            };
            itemScope.RegisterName("Bubble", bubble);
            if (bubble.StyleId == null)
                bubble.StyleId = "Bubble";
            Grid.SetColumn(bubble, 1);
            SetStaticResource(bubble, VisualElement.BackgroundColorProperty, "SurfaceRaised");
            SetStaticResource(bubble, Border.StrokeProperty, "SurfaceRaised");
            bubble.LongPressed += OnBubbleLongPressed;
            bubble.DoubleTapped += OnBubbleDoubleTapped;
            bubble.SwipedToReply += OnBubbleSwiped;

            bubble.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsMine"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = View.HorizontalOptionsProperty, Value = LayoutOptions.End },
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = LookupResource("AccentChip") },
                    new Setter { Property = Border.StrokeProperty, Value = LookupResource("AccentChip") }
                }
            });
            bubble.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsUnchecked"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = LookupResource("SurfaceRaised") },
                    new Setter { Property = VisualElement.OpacityProperty, Value = 0.35 }
                }
            });
            bubble.Triggers.Add(new DataTrigger(typeof(Border))
            {
                Binding = new Binding("IsHidden"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = VisualElement.BackgroundColorProperty, Value = Colors.Transparent },
                    new Setter { Property = Border.StrokeProperty, Value = LookupResource("BorderIdle") },
                    new Setter { Property = Border.StrokeThicknessProperty, Value = 1d }
                }
            });

            var bubbleStack = new VerticalStackLayout { Spacing = 2 };

            var pinnedLabel = new Label { Text = Translate("community.chat.pinned") };
            SetStaticResource(pinnedLabel, Label.TextColorProperty, "GoldBright");
            pinnedLabel.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            pinnedLabel.SetBinding(VisualElement.IsVisibleProperty, "IsPinned");
            bubbleStack.Children.Add(pinnedLabel);

            var forwardLabel = new Label();
            SetStaticResource(forwardLabel, Label.TextColorProperty, "AccentViolet");
            forwardLabel.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            forwardLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding("ForwardedFromNick", converter: (IValueConverter)LookupResource("NotNull")));
            var forwardNickSpan = new Span { FontAttributes = FontAttributes.Bold };
            forwardNickSpan.SetBinding(Span.TextProperty, "ForwardedFromNick");
            forwardLabel.FormattedText = new FormattedString
            {
                Spans =
                {
                    new Span { Text = Translate("community.chat.fwd_from") },
                    forwardNickSpan
                }
            };
            bubbleStack.Children.Add(forwardLabel);

            var nickLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold };
            nickLabel.SetBinding(Label.TextProperty, "Nickname");
            nickLabel.SetBinding(Label.TextColorProperty, "NickColor");
            nickLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowNick");
            var nickTap = new TapGestureRecognizer();
            nickTap.Tapped += OnAuthorTapped;
            nickLabel.GestureRecognizers.Add(nickTap);
            bubbleStack.Children.Add(nickLabel);

            var replyBox = new Border
            {
                StrokeThickness = 0,
                StrokeShape = new RoundRectangle { CornerRadius = 6 },
                Padding = new Thickness(8, 4),
                Margin = new Thickness(0, 0, 0, 4)
            };
            SetStaticResource(replyBox, VisualElement.BackgroundColorProperty, "AccentChipDeep");
            replyBox.SetBinding(VisualElement.IsVisibleProperty, new Binding("ReplyPreview", converter: (IValueConverter)LookupResource("NotNull")));
            var quoteTap = new TapGestureRecognizer();
            quoteTap.Tapped += OnQuoteTapped;
            replyBox.GestureRecognizers.Add(quoteTap);

            var replyGrid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition(new GridLength(2, GridUnitType.Absolute)),
                    new ColumnDefinition(GridLength.Star)
                },
                ColumnSpacing = 6,
                RowDefinitions =
                {
                    new RowDefinition(GridLength.Auto),
                    new RowDefinition(GridLength.Auto)
                }
            };

            var replyBar = new BoxView
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill
            };
            Grid.SetRowSpan(replyBar, 2);
            Grid.SetColumn(replyBar, 0);
            SetStaticResource(replyBar, BoxView.ColorProperty, "AccentBright");
            replyGrid.Children.Add(replyBar);

            var replyNickLabel = new Label { FontAttributes = FontAttributes.Bold };
            Grid.SetRow(replyNickLabel, 0);
            Grid.SetColumn(replyNickLabel, 1);
            replyNickLabel.SetBinding(Label.TextProperty, "ReplyNick");
            SetStaticResource(replyNickLabel, Label.TextColorProperty, "AccentBright");
            replyNickLabel.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            replyGrid.Children.Add(replyNickLabel);

            var replyPreviewLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 1
            };
            Grid.SetRow(replyPreviewLabel, 1);
            Grid.SetColumn(replyPreviewLabel, 1);
            replyPreviewLabel.SetBinding(Label.TextProperty, "ReplyPreview");
            SetStaticResource(replyPreviewLabel, Label.TextColorProperty, "AccentBright");
            replyPreviewLabel.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            replyGrid.Children.Add(replyPreviewLabel);

            replyBox.Content = replyGrid;
            bubbleStack.Children.Add(replyBox);

            var textLabel = new Label();
            textLabel.SetBinding(Label.TextProperty, "Text");
            SetStaticResource(textLabel, Label.TextColorProperty, "TextPrimary");
            textLabel.SetDynamicResource(Label.FontSizeProperty, "FsBody");
            textLabel.SetBinding(VisualElement.IsVisibleProperty, "ShowText");
            bubbleStack.Children.Add(textLabel);

            var hiddenLabel = new Label
            {
                Text = Translate("community.chat.hidden"),
                FontAttributes = FontAttributes.Italic,
                FontSize = 13
            };
            SetStaticResource(hiddenLabel, Label.TextColorProperty, "TextFaint");
            hiddenLabel.SetBinding(VisualElement.IsVisibleProperty, "IsHidden");
            bubbleStack.Children.Add(hiddenLabel);

            var reactions = new FlexLayout
            {
                Wrap = FlexWrap.Wrap,
                Direction = FlexDirection.Row
            };
            reactions.SetBinding(BindableLayout.ItemsSourceProperty, "Reactions");
            reactions.SetBinding(VisualElement.IsVisibleProperty, new Binding("Reactions", converter: (IValueConverter)LookupResource("NotNull")));
            BindableLayout.SetItemTemplate(reactions, new DataTemplate(() => {
                var chip = new Border
                {
                    Margin = new Thickness(0, 2, 5, 0),
                    Padding = new Thickness(8, 3),
                    StrokeShape = new RoundRectangle { CornerRadius = 11 },
                    StrokeThickness = 1
                };
                SetStaticResource(chip, VisualElement.BackgroundProperty, "BrushChipTeal");
                SetStaticResource(chip, Border.StrokeProperty, "Accent");
                var chipTap = new TapGestureRecognizer();
                chipTap.Tapped += OnReactionChipTapped;
                chip.GestureRecognizers.Add(chipTap);

                var chipLabel = new Label();
                chipLabel.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
                SetStaticResource(chipLabel, Label.TextColorProperty, "AccentBright");
                var emojiSpan = new Span();
                emojiSpan.SetBinding(Span.TextProperty, "Emoji");
                var countSpan = new Span { FontAttributes = FontAttributes.Bold };
                countSpan.SetBinding(Span.TextProperty, "Count");
                chipLabel.FormattedText = new FormattedString
                {
                    Spans =
                    {
                        emojiSpan,
                        new Span { Text = " " },
                        countSpan
                    }
                };
                chip.Content = chipLabel;
                return chip;
            }));
            bubbleStack.Children.Add(reactions);

            var footer = new HorizontalStackLayout { Spacing = 6, HorizontalOptions = LayoutOptions.End };

            var editedLabel = new Label { Text = Translate("chat.edited"), FontSize = 11 };
            SetStaticResource(editedLabel, Label.TextColorProperty, "TextFaint");
            editedLabel.SetBinding(VisualElement.IsVisibleProperty, "IsEdited");
            footer.Children.Add(editedLabel);

            var stampLabel = new Label { FontSize = 11 };
            stampLabel.SetBinding(Label.TextProperty, "Stamp");
            SetStaticResource(stampLabel, Label.TextColorProperty, "TextFaint");
            stampLabel.Triggers.Add(new DataTrigger(typeof(Label))
            {
                Binding = new Binding("IsMine"),
                Value = "True",
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = LookupResource("AccentBright") }
                }
            });
            footer.Children.Add(stampLabel);
            bubbleStack.Children.Add(footer);

            bubble.Content = bubbleStack;
            messageGrid.Children.Add(bubble);
            row.Children.Add(messageGrid);
            return row;
        });
        messagesArea.Children.Add(MessagesView);

        EmptyLabel = new Label
        {
            Text = Translate("community.chat.empty"),
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 40, 0, 0)
        };
        Name(EmptyLabel, "EmptyLabel");
        SetStaticResource(EmptyLabel, Label.TextColorProperty, "TextMuted");
        EmptyLabel.SetDynamicResource(Label.FontSizeProperty, "FsMenuTitle");
        messagesArea.Children.Add(EmptyLabel);

        DownButton = new Border
        {
            IsVisible = false,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 4, 8),
            WidthRequest = 44,
            HeightRequest = 44,
            StrokeShape = new RoundRectangle { CornerRadius = 22 },
            StrokeThickness = 1
        };
        Name(DownButton, "DownButton");
        SetStaticResource(DownButton, VisualElement.BackgroundColorProperty, "SurfaceRaised");
        SetStaticResource(DownButton, Border.StrokeProperty, "BorderIdle");
        var downTap = new TapGestureRecognizer();
        downTap.Tapped += OnDownTapped;
        DownButton.GestureRecognizers.Add(downTap);
        messagesArea.Children.Add(DownButton);

        DownBadge = new Border
        {
            IsVisible = false,
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.End,
            Margin = new Thickness(0, 0, 0, 44),
            Padding = new Thickness(6, 1),
            MinimumWidthRequest = 20,
            StrokeThickness = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 9 }
        };
        Name(DownBadge, "DownBadge");
        SetStaticResource(DownBadge, VisualElement.BackgroundColorProperty, "Accent");

        DownBadgeText = new Label
        {
            Text = "",
            FontSize = 11,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.Center
        };
        Name(DownBadgeText, "DownBadgeText");
        SetStaticResource(DownBadgeText, Label.TextColorProperty, "AccentInk");
        DownBadge.Content = DownBadgeText;
        messagesArea.Children.Add(DownBadge);

        Busy = new WheelSpinner
        {
            WidthRequest = 84,
            HeightRequest = 84,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            IsVisible = false
        };
        Name(Busy, "Busy");
        messagesArea.Children.Add(Busy);
        contentGrid.Children.Add(messagesArea);

        // Search results
        SearchResultsPanel = new Border
        {
            IsVisible = false,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Padding = new Thickness(6)
        };
        Name(SearchResultsPanel, "SearchResultsPanel");
        Grid.SetRow(SearchResultsPanel, 3);
        SetStaticResource(SearchResultsPanel, VisualElement.BackgroundColorProperty, "BgPrimary");
        SetStaticResource(SearchResultsPanel, Border.StrokeProperty, "BorderIdle");

        var searchResultsGrid = new Grid();

        SearchResultsView = new CollectionView { BackgroundColor = Colors.Transparent };
        Name(SearchResultsView, "SearchResultsView");
        SearchResultsView.ItemTemplate = new DataTemplate(() => {
            var card = new Border
            {
                Margin = new Thickness(0, 0, 0, 6),
                StrokeShape = new RoundRectangle { CornerRadius = 10 },
                Padding = new Thickness(10, 8)
            };
            SetStaticResource(card, VisualElement.BackgroundColorProperty, "Surface");
            SetStaticResource(card, VisualElement.BackgroundProperty, "BrushCard");
            var cardTap = new TapGestureRecognizer();
            cardTap.Tapped += OnSearchResultTapped;
            card.GestureRecognizers.Add(cardTap);

            var cardStack = new VerticalStackLayout { Spacing = 2 };

            var resultNickLabel = new Label { FontAttributes = FontAttributes.Bold };
            resultNickLabel.SetBinding(Label.TextProperty, "Nickname");
            SetStaticResource(resultNickLabel, Label.TextColorProperty, "Accent");
            resultNickLabel.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
            cardStack.Children.Add(resultNickLabel);

            var resultTextLabel = new Label
            {
                LineBreakMode = LineBreakMode.TailTruncation,
                MaxLines = 2
            };
            resultTextLabel.SetBinding(Label.TextProperty, "Text");
            SetStaticResource(resultTextLabel, Label.TextColorProperty, "TextBody");
            resultTextLabel.SetDynamicResource(Label.FontSizeProperty, "FsBody");
            cardStack.Children.Add(resultTextLabel);

            card.Content = cardStack;
            return card;
        });
        searchResultsGrid.Children.Add(SearchResultsView);

        SearchEmptyLabel = new Label
        {
            Text = Translate("community.chat.search_none"),
            InputTransparent = true,
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Start,
            Margin = new Thickness(0, 30, 0, 0)
        };
        Name(SearchEmptyLabel, "SearchEmptyLabel");
        SetStaticResource(SearchEmptyLabel, Label.TextColorProperty, "TextMuted");
        searchResultsGrid.Children.Add(SearchEmptyLabel);

        SearchResultsPanel.Content = searchResultsGrid;
        contentGrid.Children.Add(SearchResultsPanel);

        // Quote bar
        QuoteBar = new Border
        {
            IsVisible = false,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(10, 6)
        };
        Name(QuoteBar, "QuoteBar");
        Grid.SetRow(QuoteBar, 4);
        SetStaticResource(QuoteBar, VisualElement.BackgroundColorProperty, "SurfaceRaised");
        SetStaticResource(QuoteBar, Border.StrokeProperty, "AccentDim");

        var quoteGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(3, GridUnitType.Absolute)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };

        var quoteAccent = new BoxView
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        Grid.SetColumn(quoteAccent, 0);
        SetStaticResource(quoteAccent, BoxView.ColorProperty, "Accent");
        quoteGrid.Children.Add(quoteAccent);

        var quoteStack = new VerticalStackLayout { Spacing = 0 };
        Grid.SetColumn(quoteStack, 1);

        QuoteNick = new Label { Text = Translate("chat.reply_label") };
        Name(QuoteNick, "QuoteNick");
        SetStaticResource(QuoteNick, Label.TextColorProperty, "Accent");
        QuoteNick.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
        quoteStack.Children.Add(QuoteNick);

        QuotePreview = new Label
        {
            Text = "",
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        Name(QuotePreview, "QuotePreview");
        SetStaticResource(QuotePreview, Label.TextColorProperty, "TextMuted");
        QuotePreview.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
        quoteStack.Children.Add(QuotePreview);
        quoteGrid.Children.Add(quoteStack);

        var clearQuoteButton = new Button
        {
            Text = "✕",
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(6, 0)
        };
        Grid.SetColumn(clearQuoteButton, 2);
        SetStaticResource(clearQuoteButton, Button.TextColorProperty, "TextMuted");
        clearQuoteButton.Clicked += OnClearQuoteClicked;
        quoteGrid.Children.Add(clearQuoteButton);

        QuoteBar.Content = quoteGrid;
        contentGrid.Children.Add(QuoteBar);

        // Edit bar
        EditBar = new Border
        {
            IsVisible = false,
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 },
            Padding = new Thickness(10, 6)
        };
        Name(EditBar, "EditBar");
        Grid.SetRow(EditBar, 5);
        SetStaticResource(EditBar, VisualElement.BackgroundColorProperty, "SurfaceRaised");
        SetStaticResource(EditBar, Border.StrokeProperty, "AccentWarm");

        var editGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(new GridLength(3, GridUnitType.Absolute)),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };

        var editAccent = new BoxView
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill
        };
        Grid.SetColumn(editAccent, 0);
        SetStaticResource(editAccent, BoxView.ColorProperty, "AccentWarm");
        editGrid.Children.Add(editAccent);

        var editingLabel = new Label
        {
            Text = Translate("chat.editing"),
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(editingLabel, 1);
        SetStaticResource(editingLabel, Label.TextColorProperty, "AccentWarm");
        editingLabel.SetDynamicResource(Label.FontSizeProperty, "FsSmall");
        editGrid.Children.Add(editingLabel);

        var clearEditButton = new Button
        {
            Text = "✕",
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(6, 0)
        };
        Grid.SetColumn(clearEditButton, 2);
        SetStaticResource(clearEditButton, Button.TextColorProperty, "TextMuted");
        clearEditButton.Clicked += OnClearEditClicked;
        editGrid.Children.Add(clearEditButton);

        EditBar.Content = editGrid;
        contentGrid.Children.Add(EditBar);

        // Input row
        var inputGrid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8
        };
        Grid.SetRow(inputGrid, 6);

        var entryBorder = new Border
        {
            StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 23 },
            Padding = new Thickness(14, 0),
            MinimumHeightRequest = 46
        };
        Grid.SetColumn(entryBorder, 0);
        SetStaticResource(entryBorder, VisualElement.BackgroundColorProperty, "Surface");
        SetStaticResource(entryBorder, VisualElement.BackgroundProperty, "BrushCard");
        SetStaticResource(entryBorder, Border.StrokeProperty, "BorderIdle");

        MessageEntry = new Entry();
        Name(MessageEntry, "MessageEntry");
        SetStaticResource(MessageEntry, VisualElement.StyleProperty, "Input");
        MessageEntry.Placeholder = Translate("chat.entry_hint");
        MessageEntry.ReturnType = ReturnType.Send;
        MessageEntry.VerticalOptions = LayoutOptions.Center;
        MessageEntry.Focused += OnMessageEntryFocused;
        MessageEntry.Completed += OnSendClicked;
        entryBorder.Content = MessageEntry;
        inputGrid.Children.Add(entryBorder);

        var sendButton = new Button
        {
            Text = "➤",
            WidthRequest = 46,
            HeightRequest = 46,
            CornerRadius = 23,
            Padding = new Thickness(0),
            FontSize = 18,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(sendButton, 1);
        SetStaticResource(sendButton, VisualElement.BackgroundColorProperty, "Accent");
        SetStaticResource(sendButton, Button.TextColorProperty, "AccentInk");
        sendButton.Clicked += OnSendClicked;
        inputGrid.Children.Add(sendButton);
        contentGrid.Children.Add(inputGrid);

        SafetyWave = new SafetyWaveOverlay
        {
            VerticalOptions = LayoutOptions.Start,
            InputTransparent = true
        };
        Name(SafetyWave, "SafetyWave");
        Grid.SetRow(SafetyWave, 0);
        Grid.SetRowSpan(SafetyWave, 99);
        contentGrid.Children.Add(SafetyWave);

        rootGrid.Children.Add(contentGrid);

        Menu = new ChatMenu();
        Name(Menu, "Menu");
        rootGrid.Children.Add(Menu);

        Content = rootGrid;
    }

    private static string Translate(string key) =>
        new TExtension { Key = key }.ProvideValue(null);

    private object LookupResource(string key)
    {
        // Page resources are checked before application resources, so a page key shadows an
        // application key.
        if (Resources.TryGetValue(key, out var value))
            return value;
        if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        // A missing key throws, so the page fails to build.
        throw new System.Collections.Generic.KeyNotFoundException($"StaticResource not found for key {key}");
    }

    /// <summary>
    /// Reads the value once; later changes to the resource entry are not applied, unlike
    /// SetDynamicResource.
    /// </summary>
    private void SetStaticResource(BindableObject target, BindableProperty property, string key) =>
        target.SetValue(property, LookupResource(key));
}
