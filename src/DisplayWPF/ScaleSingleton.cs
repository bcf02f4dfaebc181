/*
 * Keeps one shared interface scale factor for the application in a WPF dependency property, on an
 * instance created lazily under a lock. ApplyScaleChanged reads a fresh factor from
 * Utility.GetWindowScaleValue and derives the corner radius from it, while GetScaleCornerRadius
 * and GetScaleUISize only read the stored values, so they reflect the last refresh.
 */
using System.Windows;

namespace DisplayWPF
{
    /// <summary>
    /// A custom class that holds the scale variable value of the application
    /// </summary>
    public class ScaleSingleton : DependencyObject
    {
        private const double CORNER_RADIUS = 7;
        private static readonly object _syncObj = new object();

        /// <summary>
        /// Stays 0 until one of the ApplyScaleChanged overloads runs, because the constructor sets
        /// only the scale.
        /// </summary>
        private double mScaleCornerRadius;

        private double mScaleValue
        {
            get { return (double)this.GetValue(ScaleValueProperty); }
            set { this.SetValue(ScaleValueProperty, value); }
        }
        private static DependencyProperty ScaleValueProperty;
        /// <summary>
        /// volatile lets the unlocked null check see a fully built instance.
        /// </summary>
        private static volatile ScaleSingleton _instance;

        /// <summary>
        /// Property for instantiating a scale singleton object
        /// </summary>
        public static ScaleSingleton Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_syncObj)
                    {
                        if (_instance == null)
                        {
                            _instance = new ScaleSingleton();
                        }
                    }
                }

                return _instance;
            }
        }

        private ScaleSingleton()
        {
            // Registration sits in the constructor, which the lock lets run only once; registering
            // the same name twice for this owner would throw.
            ScaleValueProperty = DependencyProperty.Register("ScaleValue", typeof(double), typeof(ScaleSingleton),
                new UIPropertyMetadata((double)1));

            this.mScaleValue = Utility.GetWindowScaleValue();
        }

        /// <summary>
        /// Gets the main window scale size
        /// </summary>
        public double ApplyScaleChanged()
        {
            this.mScaleValue = Utility.GetWindowScaleValue();
            // At a scale of 0.5 the radius is 7 * 0.5 = 3.5.
            this.mScaleCornerRadius = CORNER_RADIUS * this.mScaleValue;
            return this.mScaleValue;
        }

        /// <summary>
        /// Refining size of any UI framework resource
        /// </summary>
        public void ApplyScaleChanged(ref double refWidth, ref double refHeight, double stdWidth, double stdHeight)
        {
            this.mScaleValue = Utility.GetWindowScaleValue();
            this.mScaleCornerRadius = CORNER_RADIUS * this.mScaleValue;

            // For example, a 200 x 100 design size at a scale of 1.5 becomes 300 x 150.
            refWidth = stdWidth * this.mScaleValue;
            refHeight = stdHeight * this.mScaleValue;
        }

        /// <summary>
        /// Gets the global corner radius for UI framework
        /// </summary>
        public double GetScaleCornerRadius()
        {
            return this.mScaleCornerRadius;
        }

        /// <summary>
        /// Gets the window scale size value
        /// </summary>
        public double GetScaleUISize(double stdUISize)
        {
            return stdUISize * this.mScaleValue;
        }
    }
}
