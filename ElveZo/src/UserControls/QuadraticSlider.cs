using System.Windows.Controls;

namespace ElveZo.UserControls
{
    /// <summary>
    /// The volume slider: QuadraticValue follows the square of the slider's position within its
    /// range, so the lower half of the travel gives fine control of quiet levels. For a range of
    /// 0 to 1, a position of 0.5 gives 0.25.
    /// </summary>
    public class QuadraticSlider : Slider
    {
        public double QuadraticValue
        {
            get
            {
                double range = Maximum - Minimum;
                if (range <= 0)
                    return Minimum;
                double t = (Value - Minimum) / range;
                return Minimum + t * t * range;
            }
        }
    }
}
