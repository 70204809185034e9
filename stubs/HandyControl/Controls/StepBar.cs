// Compile-only stand-in for HandyControl (not served): only the members that the clients call; it does nothing.
using System;
using System.Windows;
using System.Windows.Controls;
using HandyControl.Data;

namespace HandyControl.Controls
{
    /// <summary>A row of numbered steps; StepIndex is the current one.</summary>
    public class StepBar : ItemsControl
    {
        public static readonly DependencyProperty StepIndexProperty = DependencyProperty.Register(nameof(StepIndex), typeof(int), typeof(StepBar),
            new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public int StepIndex { get => (int)GetValue(StepIndexProperty); set => SetValue(StepIndexProperty, value); }

        public event EventHandler<FunctionEventArgs<int>> StepChanged;
    }

    public class StepBarItem : ContentControl
    {
    }
}
