/*
 * Shows a factor's title, description and logo, and passes set-up button clicks on to listeners.
 * Title, Description and LogoSource are dependency properties whose change callbacks copy each new
 * value into named elements from the XAML. Clicks are raised as OnSetUp with the panel as sender.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GateKeeper.OktaAccess.Windows
{
    /// <summary>
    /// Interaction logic for OktaFactorEnrollPanel.xaml
    /// </summary>
    public partial class OktaFactorEnrollPanel : UserControl
    {
        /// <summary>
        /// The callback runs only when the value changes, so while Title keeps its empty default
        /// the text block shows whatever the XAML gave it.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title),
            typeof(string), typeof(OktaFactorEnrollPanel),
            new PropertyMetadata(string.Empty, (d, e) =>
            {
                ((OktaFactorEnrollPanel)d).FactorTitle.Text = (string)e.NewValue;
            }));

        public static readonly DependencyProperty DescriptionProperty =
            DependencyProperty.Register(nameof(Description),
            typeof(string), typeof(OktaFactorEnrollPanel),
            new PropertyMetadata(string.Empty, (d, e) =>
            {
                ((OktaFactorEnrollPanel)d).FactorDescription.Text = (string)e.NewValue;
            }));

        public static readonly DependencyProperty LogoSourceProperty =
            DependencyProperty.Register(nameof(LogoSource),
            typeof(ImageSource), typeof(OktaFactorEnrollPanel),
            new PropertyMetadata(null, OnLogoSourceChanged));

        private static void OnLogoSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (OktaFactorEnrollPanel)d;
            // If the value changes before InitializeComponent has connected PART_Logo, the image
            // is dropped, and nothing here applies it later.
            if (c.PART_Logo != null)
            {
                c.PART_Logo.Source = (ImageSource)e.NewValue;
            }
        }

        public ImageSource LogoSource
        {
            get => (ImageSource)GetValue(LogoSourceProperty);
            set => SetValue(LogoSourceProperty, value);
        }

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public string Description
        {
            get => (string)GetValue(DescriptionProperty);
            set => SetValue(DescriptionProperty, value);
        }

        public event RoutedEventHandler OnSetUp;

        public OktaFactorEnrollPanel()
        {
            InitializeComponent();
        }

        private void SetUpBtn_Click(object sender, RoutedEventArgs e)
        {
            // The button's own event args are reused, so their Source and RoutedEvent still
            // describe the button click.
            OnSetUp?.Invoke(this, e);
        }
    }
}
