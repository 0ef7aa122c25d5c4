/*
 * Builds the application-wide ResourceDictionary in code, with no XAML. It holds the six Button
 * styles that every window and view looks up by key with FindResource: the two sidebar styles and
 * the four content-area styles. Each style replaces the default button chrome with a rounded
 * Border around a ContentPresenter, and its triggers repaint the button on hover, on press and
 * when disabled, so a disabled button is plainly greyed out. Colours come from UiHelpers' brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PelviMex.UI
{
    /// <summary>
    /// Program adds the returned dictionary to Application.Resources before any window is built,
    /// because FindResource throws for a key that is not defined.
    /// </summary>
    public static class ThemeResources
    {
        public static ResourceDictionary CreateThemeDictionary()
        {
            var dict = new ResourceDictionary();
            var white = UiHelpers.CardBg;

            // Sidebar: transparent on the dark #0F172A background; the active page is solid blue.
            // Disabled (while the host is busy) the text dims to muted grey.
            dict["NavButtonStyle"] = CreateButtonStyle(
                Brushes.Transparent, UiHelpers.BrushFromHex("#CBD5E1"), Brushes.Transparent,
                UiHelpers.BrushFromHex("#1E293B"), UiHelpers.BrushFromHex("#334155"),
                Brushes.Transparent, UiHelpers.TextMuted,
                isNav: true);
            dict["NavButtonActiveStyle"] = CreateButtonStyle(
                UiHelpers.PrimaryBlue, white, UiHelpers.PrimaryBlue,
                UiHelpers.PrimaryBlue, UiHelpers.PrimaryBlue,
                UiHelpers.BrushFromHex("#1E293B"), UiHelpers.TextMuted,
                isNav: true);

            // Content buttons share one disabled look: light grey fill with muted text.
            dict["PrimaryButtonStyle"] = CreateButtonStyle(
                UiHelpers.PrimaryBlue, white, UiHelpers.PrimaryBlue,
                UiHelpers.BrushFromHex("#1D4ED8"), UiHelpers.BrushFromHex("#1E40AF"),
                UiHelpers.CardBorder, UiHelpers.TextMuted);
            dict["SecondaryButtonStyle"] = CreateButtonStyle(
                white, UiHelpers.TextPrimary, UiHelpers.BrushFromHex("#CBD5E1"),
                UiHelpers.CanvasBg, UiHelpers.CardBorder,
                UiHelpers.CanvasBg, UiHelpers.TextMuted);
            dict["SuccessButtonStyle"] = CreateButtonStyle(
                UiHelpers.Green, white, UiHelpers.Green,
                UiHelpers.BrushFromHex("#15803D"), UiHelpers.BrushFromHex("#166534"),
                UiHelpers.CardBorder, UiHelpers.TextMuted);
            dict["SentinelTealButtonStyle"] = CreateButtonStyle(
                UiHelpers.BrushFromHex("#0E8F86"), white, UiHelpers.BrushFromHex("#0E8F86"),
                UiHelpers.BrushFromHex("#0F766E"), UiHelpers.BrushFromHex("#115E59"),
                UiHelpers.CardBorder, UiHelpers.TextMuted);

            return dict;
        }

        /// <summary>
        /// The template binds the Border's colours and the presenter's margin to the button's own
        /// properties, so the style triggers below (and callers' local Padding) take effect.
        /// Triggers are applied in order; the disabled one is last so it wins.
        /// </summary>
        private static Style CreateButtonStyle(
            Brush bg, Brush fg, Brush border,
            Brush hoverBg, Brush pressedBg,
            Brush disabledBg, Brush disabledFg,
            bool isNav = false)
        {
            var style = new Style(typeof(Button));
            style.Setters.Add(new Setter(Control.BackgroundProperty, bg));
            style.Setters.Add(new Setter(Control.ForegroundProperty, fg));
            style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
            style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1)));
            style.Setters.Add(new Setter(Control.FontFamilyProperty, UiHelpers.MainFont));
            style.Setters.Add(new Setter(Control.FontWeightProperty, FontWeights.SemiBold));
            style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
            style.Setters.Add(new Setter(UIElement.SnapsToDevicePixelsProperty, true));
            if (isNav)
            {
                // Full sidebar width with the label at the left.
                style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
                style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(14, 10, 14, 10)));
                style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(12, 2, 12, 2)));
                style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
                style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Left));
            }
            else
            {
                style.Setters.Add(new Setter(Control.FontSizeProperty, 13.5));
                style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 8, 16, 8)));
                style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Center));
            }

            var borderFactory = new FrameworkElementFactory(typeof(Border));
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            borderFactory.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            borderFactory.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            borderFactory.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(FrameworkElement.MarginProperty, new TemplateBindingExtension(Control.PaddingProperty));
            presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
            presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            presenter.SetValue(ContentPresenter.RecognizesAccessKeyProperty, true);
            borderFactory.AppendChild(presenter);

            style.Setters.Add(new Setter(Control.TemplateProperty, new ControlTemplate(typeof(Button)) { VisualTree = borderFactory }));

            var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(Control.BackgroundProperty, hoverBg));
            if (isNav) hover.Setters.Add(new Setter(Control.ForegroundProperty, UiHelpers.CardBg));
            style.Triggers.Add(hover);

            var pressed = new Trigger { Property = ButtonBase.IsPressedProperty, Value = true };
            pressed.Setters.Add(new Setter(Control.BackgroundProperty, pressedBg));
            style.Triggers.Add(pressed);

            var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(Control.BackgroundProperty, disabledBg));
            disabled.Setters.Add(new Setter(Control.BorderBrushProperty, isNav ? disabledBg : UiHelpers.CardBorder));
            disabled.Setters.Add(new Setter(Control.ForegroundProperty, disabledFg));
            disabled.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Arrow));
            style.Triggers.Add(disabled);

            return style;
        }
    }
}
