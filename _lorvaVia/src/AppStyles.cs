/*
 * Builds the app's dark theme and returns it as a ResourceDictionary. Init first writes a grey
 * palette with an amber accent into the SharedStyles colour properties and the graph colours. It
 * then builds Xamarin.Forms Style objects from those colours and registers each one under the name
 * of its enum value. Many margins, paddings and font sizes depend on whether the device idiom is
 * Phone, and disabled controls get their colours from IsEnabled triggers. GetStyle looks styles up
 * by the same enum-name key in Application.Current.Resources, so it only finds them once the
 * returned dictionary is reachable from there.
 */
using _velreRia;
using _velreRia.Views;
using StatusLabel = _lorvaVia.Views.StatusLabel;
using Xamarin.Forms;
using Device = Xamarin.Forms.Device;

namespace _lorvaVia
{
    public static partial class AppStyles
    {
        public static ResourceDictionary Init()
        {
            #region Colors 
            // The colours must be assigned before any Style below is built. Color is a struct, so
            // each Setter keeps a copy of the value read at that moment, and changing a
            // SharedStyles colour after Init returns does not change the registered styles.
            SharedStyles.ToolbarColor = Color.FromRgb(33, 33, 33);
            SharedStyles.ToolbarTextColor = Color.FromRgb(240, 240, 240);
            SharedStyles.PageBackgroundColor = Color.FromRgb(48, 48, 48);
            SharedStyles.FrameColor = Color.FromRgb(66, 66, 66);
            SharedStyles.FrameBorderColor = Color.FromRgb(55, 55, 55);
            SharedStyles.FieldHighlightColor = Color.FromRgb(88, 88, 88);
            SharedStyles.SelectedFieldBackgroundColor = Color.FromRgb(78, 78, 78);
            SharedStyles.ToastBackgroundColor = Color.FromRgb(78, 78, 78);
            SharedStyles.TextColor = Color.FromRgb(240, 240, 240);
            SharedStyles.SubTextColor = Color.FromRgb(220, 220, 220);
            SharedStyles.PlaceHolderColor = Color.FromRgb(150, 150, 150);
            // The disabled and soft variants are derived from TextColor and SubTextColor, so those
            // two must be set first. MultiplyAlpha keeps the RGB and scales the alpha: TextColor
            // (240,240,240) at alpha 1 becomes the same grey at alpha 0.5 here, and at 0.75 for
            // SoftTextColor.
            SharedStyles.DisabledTextColor = SharedStyles.TextColor.MultiplyAlpha(0.5);
            SharedStyles.DisabledSubTextColor = SharedStyles.SubTextColor.MultiplyAlpha(0.5);
            SharedStyles.DisabledEntryBackgroundColor = Color.FromRgb(88, 88, 88);
            SharedStyles.SoftTextColor = SharedStyles.TextColor.MultiplyAlpha(0.75);
            // UnselectedTabColor is given as ARGB hex, so it is white at alpha 0x66 out of 0xFF,
            // about 40 percent. SelectedTabColor has no alpha digits and is opaque.
            SharedStyles.UnselectedTabColor = Color.FromHex("#66FFFFFF");
            SharedStyles.SelectedTabColor = Color.FromHex("#F0F0F0");
            SharedStyles.AccentColor = Color.FromRgb(255, 192, 0);
            SharedStyles.IconColor = Color.FromRgb(255, 192, 0);
            // DisabledIconColor is derived from AccentColor, not IconColor. Both are (255,192,0)
            // here, so a disabled icon shows the same amber at half alpha.
            SharedStyles.DisabledIconColor = SharedStyles.AccentColor.MultiplyAlpha(0.5);
            SharedStyles.SwitchOnColor = SharedStyles.AccentColor;
            // Separators reuse the text grey at a quarter of its alpha.
            SharedStyles.SeparatorColor = SharedStyles.TextColor.MultiplyAlpha(0.25);
            SharedStyles.AlertBackgroundColor = Color.FromRgb(150, 150, 150);
            // The graph colours belong to AppStyles itself rather than SharedStyles. They are the
            // accent amber at 0.8 alpha for the axis and tick marks and 0.9 for the line.
            GraphAxisColor = SharedStyles.AccentColor.MultiplyAlpha(0.8);
            GraphLineColor = SharedStyles.AccentColor.MultiplyAlpha(0.9);
            GraphTickMarkColor = SharedStyles.AccentColor.MultiplyAlpha(0.8);
            #endregion

            // Phones get 3 units and other idioms 5. The same value is reused for frame padding,
            // the card title margin and the points list margin.
            var padding = Device.Idiom == TargetIdiom.Phone ? 3 : 5;

            // Frames get a shadow, a border and a per-idiom margin: a uniform 5 on a phone,
            // otherwise 25 left and right and 10 top and bottom.
            var frameStyle = new Style(typeof(Frame))
            {
                Setters =
                {
                    new Setter {Property = Frame.HasShadowProperty, Value = true},
                    new Setter {Property = Frame.BorderColorProperty, Value = SharedStyles.FrameBorderColor },
                    new Setter
                    {
                        Property = Frame.MarginProperty, Value = Device.Idiom == TargetIdiom.Phone
                            ? new Thickness(5)
                            : new Thickness(25, 10)
                    },
                    new Setter {Property = Frame.PaddingProperty, Value = padding},
                    new Setter
                    {
                        Property = Frame.BackgroundColorProperty,
                        Value = SharedStyles.FrameColor
                    },
                }
            };
            // The tab bar uses the toolbar grey as its background and the accent amber for its
            // text.
            var tabStyle = new Style(typeof(TabbedPage))
            {
                Setters =
                {
                    new Setter {Property = TabbedPage.BarTextColorProperty, Value = SharedStyles.AccentColor},
                    new Setter {Property = TabbedPage.BarBackgroundColorProperty, Value = SharedStyles.ToolbarColor },
                }
            };
            // Besides the page background, this sets the attached NavigationPage.BackButtonTitle
            // to an empty string on every ContentPage that uses this style.
            var pageStyle = new Style(typeof(ContentPage))
            {
                Setters =
                {
                    new Setter {Property = ContentPage.BackgroundColorProperty, Value = SharedStyles.PageBackgroundColor},
                    new Setter {Property = NavigationPage.BackButtonTitleProperty, Value = ""},
                }
            };
            // Card titles start from the platform caption style and override it with bold,
            // accent-coloured, Medium-sized text aligned to the start.
            var nameStyle = new Style(typeof(Label))
            {
                BasedOn = Device.Styles.CaptionStyle,
                Setters =
                {
                    new Setter {Property = Label.HorizontalTextAlignmentProperty, Value = TextAlignment.Start},
                    new Setter {Property = Label.MarginProperty, Value = padding},
                    new Setter {Property = Label.TextColorProperty, Value = SharedStyles.AccentColor},
                    new Setter {Property = Label.FontAttributesProperty, Value = FontAttributes.Bold},
                    new Setter
                    {
                        Property = Label.FontSizeProperty,
                        Value = Device.GetNamedSize(NamedSize.Medium, typeof(Label))
                    },
                    new Setter {Property = ListView.SeparatorVisibilityProperty, Value = SeparatorVisibility.None},
                }
            };

            // The two transparent ListView styles differ only in margin: the points list uses the
            // idiom padding of 3 or 5, and the settings list a fixed 5.
            var tablePointsStyle = new Style(typeof(ListView))
            {
                Setters =
                {
                    new Setter {Property = ListView.BackgroundColorProperty, Value = Color.Transparent},
                    new Setter {Property = ListView.MarginProperty, Value = padding},
                }
            };
            var itemTableStyle = new Style(typeof(ListView))
            {
                Setters =
                {
                    new Setter {Property = ListView.BackgroundColorProperty, Value = Color.Transparent},
                    new Setter {Property = ListView.MarginProperty, Value = 5},
                }
            };

            // Icon buttons use the icon font at 70 percent of BaseApp.IconSize; an icon size of 30
            // would give 21.
            var fontIconButtonStyle = new Style(typeof(Button));

            fontIconButtonStyle.Setters.Add(new Setter { Property = Button.FontFamilyProperty, Value = BaseApp.IconFont });
            fontIconButtonStyle.Setters.Add(new Setter { Property = Button.FontSizeProperty, Value = BaseApp.IconSize * 0.7 });

            // Buttons get an accent background with the light text colour.
            var buttonStyle = new Style(typeof(Button))
            {
                Setters =
                {
                    new Setter {Property = Button.BackgroundColorProperty, Value = SharedStyles.AccentColor},
                    new Setter {Property = Button.TextColorProperty, Value = SharedStyles.TextColor},
                }
            };
            // IsEnabled is either true or false, so one of these two triggers always matches. The
            // false trigger replaces the background with DisabledAccentColor, and when the button
            // is enabled again the true trigger puts AccentColor back.
            buttonStyle.Triggers.Add(new Trigger(typeof(Button))
            {
                Property = Button.IsEnabledProperty,
                Value = true,
                Setters =
                {
                    new Setter {Property = Button.BackgroundColorProperty, Value = SharedStyles.AccentColor},
                }
            });
            buttonStyle.Triggers.Add(new Trigger(typeof(Button))
            {
                Property = Button.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter {Property = Button.BackgroundColorProperty, Value = SharedStyles.DisabledAccentColor},
                }
            });

            // Icon labels get horizontal-only margins on a phone (5 left and right) and 10 by 5
            // elsewhere.
            var margin = Device.Idiom == TargetIdiom.Phone
                ? new Thickness(5, 0, 5, 0)
                :  new Thickness(10, 5, 10, 5);
            // Icon labels are centred both ways and drawn in the icon font at the full
            // BaseApp.IconSize, coloured amber.
            var fontIcon = new Style(typeof(FontLabel))
            {
                Setters =
                {
                    new Setter { Property = FontLabel.HorizontalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = FontLabel.VerticalOptionsProperty, Value = LayoutOptions.Center },
                    new Setter { Property = FontLabel.MarginProperty, Value = margin },
                    new Setter { Property = FontLabel.FontFamilyProperty, Value = BaseApp.IconFont },
                    new Setter { Property = FontLabel.FontSizeProperty, Value = BaseApp.IconSize },
                    new Setter { Property = FontLabel.TextColorProperty, Value = SharedStyles.IconColor }
                }
            };
            // As with buttons, one of these triggers always applies, switching between IconColor
            // and the half-alpha DisabledIconColor.
            fontIcon.Triggers.Add(new Trigger(typeof(FontLabel))
            {
                Property = Label.IsEnabledProperty,
                Value = true,
                Setters =
                {
                    new Setter {Property = FontLabel.TextColorProperty, Value = SharedStyles.IconColor},
                }
            });
            fontIcon.Triggers.Add(new Trigger(typeof(FontLabel))
            {
                Property = Label.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter {Property = FontLabel.TextColorProperty, Value = SharedStyles.DisabledIconColor},
                }
            });

            // Status labels only override the text colour, to pure white.
            var statusBar = new Style(typeof(StatusLabel))
            {
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = Color.White },
                }
            };
            // List-item text starts from the platform ListItemTextStyle. On a phone the font is 90
            // percent of the Medium named size, so 18 would become 16.2, and the left margin is 5
            // instead of 10.
            var labelStyle = new Style(typeof(Label))
            {
                BasedOn = Device.Styles.ListItemTextStyle,
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = Color.White },
                    new Setter { Property = Label.FontSizeProperty, Value = Device.Idiom == TargetIdiom.Phone ? Device.GetNamedSize(NamedSize.Medium, typeof(Label)) * 0.9 : Device.GetNamedSize(NamedSize.Medium, typeof(Label)) },
                    new Setter { Property = Label.MarginProperty, Value =Device.Idiom == TargetIdiom.Phone ? new Thickness(5,0,0,0) : new Thickness(10,0,0,0) },
                }
            };
            // Because one of these two triggers always matches, an enabled label ends up with
            // TextColor (240,240,240) rather than the White base setter. A disabled one gets the
            // half-alpha DisabledTextColor.
            labelStyle.Triggers.Add(new Trigger(typeof(Label))
            {
                Property = Label.IsEnabledProperty,
                Value = true,
                Setters =
                {
                    new Setter {Property = Label.TextColorProperty, Value = SharedStyles.TextColor},
                }
            });
            labelStyle.Triggers.Add(new Trigger(typeof(Label))
            {
                Property = Label.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter {Property = Label.TextColorProperty, Value = SharedStyles.DisabledTextColor},
                }
            });

            // Detail text starts from ListItemDetailTextStyle and uses the Small named size,
            // scaled to 90 percent on a phone. Its margin adds a bottom gap of 2 on a phone and 5
            // elsewhere, besides the same left indent as titles.
            var subTextStyle = new Style(typeof(Label))
            {
                BasedOn = Device.Styles.ListItemDetailTextStyle,
                Setters =
                {
                    new Setter { Property = Label.TextColorProperty, Value = SharedStyles.SubTextColor },
                    new Setter { Property = Label.FontSizeProperty, Value = Device.Idiom == TargetIdiom.Phone ? Device.GetNamedSize(NamedSize.Small, typeof(Label)) * 0.9 : Device.GetNamedSize(NamedSize.Small, typeof(Label)) },
                    new Setter { Property = Label.MarginProperty, Value = Device.Idiom == TargetIdiom.Phone ? new Thickness(5,0,0,2) : new Thickness(10,0,0,5) },
                }
            };
            // The subtext triggers mirror the title ones, switching between SubTextColor and the
            // half-alpha DisabledSubTextColor.
            subTextStyle.Triggers.Add(new Trigger(typeof(Label))
            {
                Property = Label.IsEnabledProperty,
                Value = true,
                Setters =
                {
                    new Setter {Property = Label.TextColorProperty, Value = SharedStyles.SubTextColor},
                }
            });
            subTextStyle.Triggers.Add(new Trigger(typeof(Label))
            {
                Property = Label.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter {Property = Label.TextColorProperty, Value = SharedStyles.DisabledSubTextColor},
                }
            });

            // Entries have a transparent background, so the frame or page colour shows through,
            // and the placeholder is mid-grey.
            var entryStyle = new Style(typeof(Entry))
            {
                Setters =
                {
                    new Setter { Property = Entry.TextColorProperty, Value = Color.White },
                    new Setter { Property = Entry.PlaceholderColorProperty, Value = SharedStyles.PlaceHolderColor },
                    new Setter { Property = Entry.BackgroundColorProperty, Value = Color.Transparent },
                }
            };
            // Both triggers also reset the background to Transparent, so the entry's background
            // stays transparent whether it is enabled or disabled.
            entryStyle.Triggers.Add(new Trigger(typeof(Entry))
            {
                Property = Entry.IsEnabledProperty,
                Value = true,
                Setters =
                {
                    new Setter {Property = Entry.TextColorProperty, Value = SharedStyles.TextColor},
                    new Setter {Property = Entry.BackgroundColorProperty, Value = Color.Transparent},
                }
            });
            entryStyle.Triggers.Add(new Trigger(typeof(Entry))
            {
                Property = Entry.IsEnabledProperty,
                Value = false,
                Setters =
                {
                    new Setter {Property = Label.TextColorProperty, Value = SharedStyles.DisabledTextColor},
                    new Setter {Property = Entry.BackgroundColorProperty, Value = Color.Transparent},
                }
            });
            // Because unitStyle is based on labelStyle, unit labels inherit the list-item font
            // size, the left margin and the IsEnabled colour triggers, not just the setter written
            // here.
            var unitStyle = new Style(typeof(Label))
            {
                BasedOn = labelStyle,
                Setters =
                {
                    new Setter {Property = Entry.TextColorProperty, Value = Color.White },
                }
            };
            // An entry in the error state keeps all the entryStyle triggers, and they set
            // TextColor as well, so its own enabled-state trigger keeps the red.
            var entryErrorStyle = new Style(typeof(Entry))
            {
                BasedOn = entryStyle,
                Setters =
                {
                    new Setter {Property = Entry.TextColorProperty, Value = Color.Red },
                }
            };
            entryErrorStyle.Triggers.Add(new Trigger(typeof(Entry))
            {
                Property = Entry.IsEnabledProperty,
                Value = true,
                Setters =
                {
                    new Setter {Property = Entry.TextColorProperty, Value = Color.Red},
                }
            });

            // Every style below goes into this single dictionary, which Init returns for the
            // caller to install.
            var resources = new ResourceDictionary();



            // PointsList goes through the local AddStyle with a StylesEnum key. The registrations
            // that follow use SharedStyles.AddStyle with SharedStylesEnum keys.
            AddStyle(resources, StylesEnum.PointsList, tablePointsStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.SettingList, itemTableStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.TabbedPage, tabStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.ContentPage, pageStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.CardTitle, nameStyle);
            // The registered Button style is buttonStyle, which has an accent background and
            // plain text colour. It is not fontIconButtonStyle.
            SharedStyles.AddStyle(resources, SharedStylesEnum.Button, buttonStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.Frame, frameStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.IconLabel, fontIcon);
            SharedStyles.AddStyle(resources, SharedStylesEnum.TitleLabel, labelStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.SubTitleLabel, subTextStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.UnitLabel, unitStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.Entry, entryStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.EntryError, entryErrorStyle);
            SharedStyles.AddStyle(resources, SharedStylesEnum.StatusLabel, statusBar);
            // These five keys get empty styles of the right target type. A lookup then finds a
            // style that changes nothing instead of finding no entry.
            SharedStyles.AddStyle(resources, SharedStylesEnum.HeaderLabelDark, new Style(typeof(Label)));
            SharedStyles.AddStyle(resources, SharedStylesEnum.BorderFrame, new Style(typeof(Frame)));
            SharedStyles.AddStyle(resources, SharedStylesEnum.LabelSmall, new Style(typeof(Label)));
            SharedStyles.AddStyle(resources, SharedStylesEnum.Clickable, new Style(typeof(Label)));
            SharedStyles.AddStyle(resources, SharedStylesEnum.StepFrameTitle, new Style(typeof(Label)));

            // Based on entryStyle, so it keeps the entry colours and both IsEnabled triggers and
            // only adds a fixed width of 120.
            var SystemConfigEntryStyle = new Style(typeof(Entry))
            {
                BasedOn = entryStyle,
                Setters =
                {
                    new Setter {Property = Entry.WidthRequestProperty, Value = 120},
                }
            };
            AddStyle(resources, StylesEnum.SystemConfigEntry, SystemConfigEntryStyle);

            // Unit labels on the system configuration screen are at least 60 wide and vertically
            // centred, so they line up with the 120-wide entries beside them.
            var SystemConfigUnitStyle = new Style(typeof(Label))
            {
                BasedOn = unitStyle,
                Setters =
                {
                    new Setter {Property = Label.MinimumWidthRequestProperty, Value = 60},
                    new Setter {Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center},
                }
            };
            AddStyle(resources, StylesEnum.SystemConfigUnit, SystemConfigUnitStyle);

            // Battery parameter entries use the same entry colours and triggers but a narrower
            // width of 80.
            var BatteryParamEntryStyle = new Style(typeof(Entry))
            {
                BasedOn = entryStyle,
                Setters =
                {
                    new Setter {Property = Entry.WidthRequestProperty, Value = 80},
                }
            };
            AddStyle(resources, StylesEnum.BatteryParamEntry, BatteryParamEntryStyle);

            // Battery parameter units request a width of exactly 40, not a minimum, and are
            // vertically centred.
            var BatteryParamUnitStyle = new Style(typeof(Label))
            {
                BasedOn = unitStyle,
                Setters =
                {
                    new Setter {Property = Label.WidthRequestProperty, Value = 40},
                    new Setter {Property = Label.VerticalTextAlignmentProperty, Value = TextAlignment.Center},
                }
            };
            AddStyle(resources, StylesEnum.BatteryParamUnit, BatteryParamUnitStyle);


            // Colours were written to SharedStyles as a side effect of this call, but the styles
            // themselves only take effect once the caller installs this dictionary.
            return resources;
        }

        /// <summary>
        /// The key is the enum member's name, so StylesEnum.PointsList is stored under
        /// "PointsList". ResourceDictionary.Add rejects a key that is already present, so each
        /// StylesEnum value can be registered only once per dictionary.
        /// </summary>
        private static void AddStyle(ResourceDictionary resources, StylesEnum style, Style pStyle) => resources.Add(style.ToString(), pStyle);
        /// <summary>
        /// Looks the style up by the same name in Application.Current.Resources, not in a
        /// dictionary passed in. It therefore works only after Init's result has been placed there.
        /// A missing key makes the indexer throw, and the cast fails if the entry is not a Style.
        /// </summary>
        public static Style GetStyle(StylesEnum style) => (Style)Application.Current.Resources[style.ToString()];
    }
}
