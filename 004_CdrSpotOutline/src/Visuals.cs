/*
 * Provides the application's shared look: three brushes, a XAML resource dictionary of button and
 * text-box styles parsed at runtime, and small vector icons built in code. Each icon method draws
 * on a fixed 24-unit canvas or drawing and scales it to the requested size, through a Viewbox or a
 * uniformly stretched Image. Geometry coordinates therefore stay in that 24-unit space whatever
 * size the caller asks for. PlateIcon wraps the frozen drawing returned by PlateImage.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CdrSpotOutline
{
    /// <summary>Shared chrome: one pale palette, the icons, and the looks of the buttons / text box.</summary>
    internal static class Visuals
    {
        /// <summary>
        /// Ink and Green repeat in the XAML as #263139 and #1E795A, so a palette change has to edit
        /// both places.
        /// </summary>
        internal static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(38, 49, 57));
        internal static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(96, 108, 117));
        internal static readonly Brush Green = new SolidColorBrush(Color.FromRgb(30, 121, 90));

        /// <summary>
        /// ActionButton must come before the styles that use it as BasedOn, because StaticResource
        /// looks up keys already defined. The keyless Button and TextBox styles apply to every
        /// button and text box in scope. Among template triggers, the later one wins for the same
        /// property: pressed (0.65) overrides hover (0.82), and disabled (0.45) overrides both.
        /// </summary>
        private const string Styles = "<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'\r\n"
            + "                    xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\r\n"
            + " <Style x:Key='ActionButton' TargetType='Button'>\r\n"
            + "  <Setter Property='Background' Value='White'/><Setter Property='Foreground' Value='#263139'/>\r\n"
            + "  <Setter Property='BorderBrush' Value='#CFD8D5'/><Setter Property='BorderThickness' Value='1'/>\r\n"
            + "  <Setter Property='Padding' Value='14,8'/><Setter Property='FontSize' Value='13'/>\r\n"
            + "  <Setter Property='HorizontalContentAlignment' Value='Center'/><Setter Property='VerticalContentAlignment' Value='Center'/>\r\n"
            + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>\r\n"
            + "   <Border x:Name='Surface' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}'\r\n"
            + "           BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='4' Padding='{TemplateBinding Padding}'>\r\n"
            + "    <ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='{TemplateBinding VerticalContentAlignment}'/>\r\n"
            + "   </Border>\r\n"
            + "   <ControlTemplate.Triggers>\r\n"
            + "    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Surface' Property='Opacity' Value='0.82'/></Trigger>\r\n"
            + "    <Trigger Property='IsPressed' Value='True'><Setter TargetName='Surface' Property='Opacity' Value='0.65'/></Trigger>\r\n"
            + "    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Surface' Property='BorderBrush' Value='#137552'/><Setter TargetName='Surface' Property='BorderThickness' Value='2'/></Trigger>\r\n"
            + "    <Trigger Property='IsEnabled' Value='False'><Setter TargetName='Surface' Property='Opacity' Value='0.45'/></Trigger>\r\n"
            + "   </ControlTemplate.Triggers>\r\n"
            + "  </ControlTemplate></Setter.Value></Setter>\r\n"
            + " </Style>\r\n"
            + " <Style x:Key='PrimaryButton' TargetType='Button' BasedOn='{StaticResource ActionButton}'>\r\n"
            + "  <Setter Property='Background' Value='#1E795A'/><Setter Property='Foreground' Value='White'/><Setter Property='BorderBrush' Value='#1E795A'/>\r\n"
            + " </Style>\r\n"
            + " <Style TargetType='Button' BasedOn='{StaticResource ActionButton}'/>\r\n"
            + " <Style x:Key='LauncherButton' TargetType='Button' BasedOn='{StaticResource ActionButton}'>\r\n"
            + "  <Setter Property='Height' Value='28'/><Setter Property='VerticalAlignment' Value='Top'/>\r\n"
            + "  <Setter Property='UseLayoutRounding' Value='True'/><Setter Property='SnapsToDevicePixels' Value='True'/>\r\n"
            + "  <Setter Property='FocusVisualStyle' Value='{x:Null}'/>\r\n"
            + "  <Setter Property='Background' Value='#F2F2F2'/><Setter Property='BorderThickness' Value='0'/>\r\n"
            + "  <Setter Property='Padding' Value='6,3'/><Setter Property='FontFamily' Value='Microsoft YaHei UI'/>\r\n"
            + "  <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Button'>\r\n"
            + "   <Border x:Name='Surface' Background='{TemplateBinding Background}' CornerRadius='3' BorderThickness='1' BorderBrush='Transparent' Padding='{TemplateBinding Padding}'>\r\n"
            + "    <ContentPresenter HorizontalAlignment='Center' VerticalAlignment='Center'/>\r\n"
            + "   </Border>\r\n"
            + "   <ControlTemplate.Triggers>\r\n"
            + "    <Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Surface' Property='Background' Value='#DDDDDD'/></Trigger>\r\n"
            + "    <Trigger Property='IsPressed' Value='True'><Setter TargetName='Surface' Property='Background' Value='#CFDCD5'/></Trigger>\r\n"
            + "    <Trigger Property='IsKeyboardFocused' Value='True'><Setter TargetName='Surface' Property='BorderBrush' Value='#1E795A'/></Trigger>\r\n"
            + "   </ControlTemplate.Triggers>\r\n"
            + "  </ControlTemplate></Setter.Value></Setter>\r\n"
            + " </Style>\r\n"
            + " <Style TargetType='TextBox'>\r\n"
            + "  <Setter Property='Padding' Value='10,8'/><Setter Property='BorderBrush' Value='#CFD8D5'/>\r\n"
            + "  <Setter Property='BorderThickness' Value='1'/><Setter Property='Background' Value='White'/>\r\n"
            + "  <Setter Property='Foreground' Value='#263139'/><Setter Property='FontSize' Value='14'/>\r\n"
            + "  <Style.Triggers><Trigger Property='IsKeyboardFocused' Value='True'><Setter Property='BorderBrush' Value='#1E795A'/></Trigger></Style.Triggers>\r\n"
            + " </Style>\r\n"
            + "</ResourceDictionary>";

        /// <summary>
        /// Each call parses the string again and returns a new dictionary; callers look up keys
        /// such as ActionButton or PrimaryButton in it.
        /// </summary>
        internal static ResourceDictionary Resources() { return (ResourceDictionary)XamlReader.Parse(Styles); }

        /// <summary>A spot-outline mark: a text page with a small marker square</summary>
        internal static FrameworkElement Icon(double size)
        {
            // Page outline with the top-right corner cut from (17,4) to (20,7), plus one vertical
            // line at x=9 and one horizontal line at y=10.
            Canvas canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(new System.Windows.Shapes.Path {
                Data = Geometry.Parse("M 5,4 L 17,4 20,7 20,19 5,19 Z M 9,4 L 9,19 M 5,10 L 20,10"),
                Stroke = new SolidColorBrush(Color.FromRgb(88, 185, 139)), StrokeThickness = 1.6,
                StrokeLineJoin = PenLineJoin.Round,
            });
            // The 5×5 marker is placed at (15,14), inside the page's lower right, and its white
            // stroke sets it apart from the outline beneath.
            System.Windows.Shapes.Rectangle marker = new System.Windows.Shapes.Rectangle {
                Width = 5, Height = 5, RadiusX = 1, RadiusY = 1,
                Fill = new SolidColorBrush(Color.FromRgb(230, 176, 101)),
                Stroke = Brushes.White, StrokeThickness = 1,
            };
            Canvas.SetLeft(marker, 15); Canvas.SetTop(marker, 14);
            canvas.Children.Add(marker);
            // The Viewbox scales the 24-unit canvas to size; at size 48, every coordinate and
            // stroke is doubled.
            return new Viewbox { Width = size, Height = size, Child = canvas };
        }

        internal static DrawingImage PlateImage()
        {
            // Two rounded plates offset by 6 units; the second is drawn later, so it covers the
            // first, and its white outline separates the overlap. The plus is centred at (15.5,14)
            // on the second plate.
            DrawingImage image = new DrawingImage(new DrawingGroup {
                Children = {
                    new GeometryDrawing(new SolidColorBrush(Color.FromRgb(15, 157, 186)), null,
                        Geometry.Parse("M3,3 H16 Q18,3 18,5 V16 H5 Q3,16 3,14 Z")),
                    new GeometryDrawing(new SolidColorBrush(Color.FromRgb(188, 31, 113)),
                        new Pen(Brushes.White, 1.3), Geometry.Parse("M9,8 H20 Q22,8 22,10 V21 H11 Q9,21 9,19 Z")),
                    new GeometryDrawing(null, new Pen(Brushes.White, 1.5),
                        Geometry.Parse("M12,14 H19 M15.5,10.5 V17.5")),
                },
            });
            // Freezing makes the image immutable and allows it to be shared across threads.
            image.Freeze();
            return image;
        }

        /// <summary>The plate icon: two overlapping ink plates with a plus</summary>
        internal static FrameworkElement PlateIcon(double size)
        {
            // The image's natural size is the drawing's bounds, not a 24-unit square, so
            // Stretch.Uniform scales those bounds to fit the requested size.
            return new Image { Source = PlateImage(), Width = size, Height = size, Stretch = Stretch.Uniform };
        }

        /// <summary>A print registration mark: four small crosses near the corners</summary>
        internal static FrameworkElement PrintMarkIcon(double size)
        {
            Canvas canvas = new Canvas { Width = 24, Height = 24 };
            // Four crosses centred near (6,6), (18,6), (6,18) and (18,18); the square caps extend
            // each arm by half the stroke width.
            canvas.Children.Add(new System.Windows.Shapes.Path {
                Data = Geometry.Parse("M 2,6 H 9 M 6,2 V 9 M 15,6 H 22 M 18,2 V 9 M 2,18 H 9 M 6,15 V 22 M 15,18 H 22 M 18,15 V 22"),
                Stroke = Green, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Square, StrokeEndLineCap = PenLineCap.Square,
            });
            return new Viewbox { Width = size, Height = size, Child = canvas };
        }

        /// <summary>A small three-line text mark with a green check badge</summary>
        internal static FrameworkElement CorrectionIcon(double size)
        {
            Canvas canvas = new Canvas { Width = 24, Height = 24 };
            canvas.Children.Add(new System.Windows.Shapes.Path {
                Data = Geometry.Parse("M 4,6 L 15,6 M 4,10 L 18,10 M 4,14 L 12,14"),
                Stroke = new SolidColorBrush(Color.FromRgb(38, 49, 57)), StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            });
            // The 9-unit dot spans 13–22 on both axes, and the check mark is drawn inside that
            // area.
            System.Windows.Shapes.Ellipse dot = new System.Windows.Shapes.Ellipse {
                Width = 9, Height = 9,
                Fill = new SolidColorBrush(Color.FromRgb(30, 121, 90)),
            };
            Canvas.SetLeft(dot, 13); Canvas.SetTop(dot, 13);
            canvas.Children.Add(dot);
            // Children render in order, so the white check added after the dot appears on top of
            // it.
            canvas.Children.Add(new System.Windows.Shapes.Path {
                Data = Geometry.Parse("M 14.8,17.5 L 16.5,19.2 L 20,15.5"),
                Stroke = Brushes.White, StrokeThickness = 1.5,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
            });
            return new Viewbox { Width = size, Height = size, Child = canvas };
        }
    }
}
