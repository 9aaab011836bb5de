/*
 * Runs a busy indicator: a DispatcherTimer on the control's own dispatcher turns SpinnerRotate by
 * 30 degrees on each tick while the control is visible. Visibility changes start or stop the timer
 * and switch Opacity between 1 and 0, and unloading stops it. In design mode nothing starts.
 * RotationsPerMinute sets the tick interval and is read only when spinning starts.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace MsiCleaner.View
{
    public partial class Indicator
    {

        /// <summary>
        /// The default of 60 gives one full turn per second; a change made while spinning applies
        /// only at the next start.
        /// </summary>
        public static readonly DependencyProperty RotationsPerMinuteProperty = DependencyProperty.Register(
            "RotationsPerMinute", typeof(double), typeof(Indicator), new PropertyMetadata(60.0));

        public static readonly DependencyProperty BarWeightProperty = DependencyProperty.Register(
            "BarWeight", typeof(double), typeof(Indicator), new PropertyMetadata(3.0));

        private readonly DispatcherTimer animationTimer;

        public double RotationsPerMinute
        {
            get { return (double)GetValue(RotationsPerMinuteProperty); }
            set { SetValue(RotationsPerMinuteProperty, value); }
        }

        public double BarWeight
        {
            get { return (double)GetValue(BarWeightProperty); }
            set { SetValue(BarWeightProperty, value); }
        }

        public Indicator()
        {
            InitializeComponent();

            // Created on the control's Dispatcher, so ticks run on the UI thread that owns
            // SpinnerRotate.
            animationTimer = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher);
        }

        private void StartSpinning()
        {
            // Stopping first lets a restart take the newly computed interval.
            animationTimer.Stop();
            // Twelve 30-degree steps make one rotation, so the interval between steps is 60000 /
            // 12 / rpm = 5000 / rpm ms, which turns once a second at the default of 60 rpm. A value
            // of 0 makes the division infinite, and the int cast of that does not give a
            // meaningful interval.
            animationTimer.Interval = new TimeSpan(0, 0, 0, 0, (int)(5000 / RotationsPerMinute));
            animationTimer.Tick += HandleAnimationTick;
            animationTimer.Start();
            Opacity = 1;
        }

        private void StopSpinning()
        {
            animationTimer.Stop();
            // Detaching here matches the attach in StartSpinning, so the next start begins with no
            // handler attached.
            animationTimer.Tick -= HandleAnimationTick;
            Opacity = 0;
        }

        private void HandleAnimationTick(object sender, EventArgs e)
        {
            // The modulo keeps the angle in the range 0 to 330, because 330 + 30 = 360 wraps back
            // to 0.
            SpinnerRotate.Angle = (SpinnerRotate.Angle + 30) % 360;
        }

        private void HandleCanvasUnloaded(object sender, RoutedEventArgs e)
        {
            StopSpinning();
        }

        private void HandleVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Returning here keeps the designer from running the timer.
            if (DesignerProperties.GetIsInDesignMode(this))
            {
                return;
            }

            // For this handler NewValue holds the new IsVisible value, which is a bool.
            bool newValue = (bool)e.NewValue;
            if (newValue)
            {
                StartSpinning();
            }
            else
            {
                StopSpinning();
            }
        }
    }
}
