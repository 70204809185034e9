/*
 * Exposes HelpText and Placement as dependency properties whose wrappers read and write through
 * GetValue and SetValue, so they can be set or bound in XAML.
 */
using HandyControl.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace GateKeeper.Client.Windows.Views.UserControls
{
    public partial class HelpButtonUserControl : UserControl
    {
        public static readonly DependencyProperty HelpTextProperty =
           DependencyProperty.Register("HelpText", typeof(String),
           typeof(System.Windows.Controls.TextBlock));

        public static readonly DependencyProperty PlacementProperty =
          DependencyProperty.Register("Placement", typeof(String),
          typeof(Poptip));

        public HelpButtonUserControl()
        {
            InitializeComponent();
            // With the control as its own DataContext, bindings inside its XAML that name no
            // source resolve against HelpText and Placement here.
            this.DataContext = this;
        }

        public string HelpText
        {
            get { return (string)GetValue(HelpTextProperty); }
            set { SetValue(HelpTextProperty, value); }
        }

        public string Placement
        {
            get { return (string)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }
    }

}
