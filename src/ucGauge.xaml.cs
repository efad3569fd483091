/*
 * Draws a round pressure gauge on a canvas. An outer scale carries two needles for the low and
 * high readings, and a smaller dial lower down carries one needle for their difference. Values map
 * linearly onto a 230 degree sweep, from 205 degrees at RangeMin clockwise to -25 degrees at
 * RangeMax. Angles are measured counterclockwise from the right, with Y flipped for screen
 * coordinates. Changing either range end removes the drawn tick lines and labels, redraws them and
 * moves the needles, while Pressures only moves the needles. The needles are existing polygons
 * whose points are rewritten in place.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VirtualPanel_II
{
    /// <summary>
    /// Interaction logic for ucGauge.xaml
    /// </summary>
    public partial class ucGauge : UserControl
    {
        private float m_fRangeMin;
        /// <summary>
        /// The range defaults to 0 to 400. The two ends must differ, since every angle divides by
        /// their difference.
        /// </summary>
        private float m_fRangeMax = 400;
        private float m_fHighPressure;
        private float m_fLowPressure;

        public ucGauge()
        {
            InitializeComponent();
        }

        public float RangeMin
        {
            get { return m_fRangeMin; }
            set
            {
                m_fRangeMin = value;
                // Walks backwards so removals do not shift children still to be visited. Index 0
                // is never examined. Only exact Line and TextBlock types are removed; other
                // children, such as the Polygon needles, stay.
                for (int i = rootCanvas.Children.Count - 1; i > 0; i--)
                {
                    UIElement element = rootCanvas.Children[i];
                    Type theObject = element.GetType();

                    if ("System.Windows.Shapes.Line" == theObject.FullName || "System.Windows.Controls.TextBlock" == theObject.FullName)
                    {
                        rootCanvas.Children.Remove(element);
                    }
                }
                UpdateNeedles();
                DrawTicks();
            }
        }

        public float RangeMax
        {
            get { return m_fRangeMax; }
            set 
            { 
                m_fRangeMax = value;
                for (int i = rootCanvas.Children.Count - 1; i > 0; i--)
                {
                    UIElement element = rootCanvas.Children[i];
                    Type theObject = element.GetType();

                    if ("System.Windows.Shapes.Line" == theObject.FullName || "System.Windows.Controls.TextBlock" == theObject.FullName)
                    {
                        rootCanvas.Children.Remove(element);
                    }
                }
                DrawTicks();
                UpdateNeedles();
            }
        }

        public void Pressures(float LowPressure, float HighPressure)
        {
            m_fLowPressure = LowPressure;
            m_fHighPressure = HighPressure;
            UpdateNeedles();
        }
        

        private void DrawTicks()
        {
            //SOmething to make sure we don't crash on a drawing before contruction, etc. (ie witdth or height = 0, etc)
            if (0 < this.Width && 0 < this.Height)
            {
                // 17 major marks split the range into 16 steps. With the default 0 to 400, i = 4
                // gives value 100 and angle 205 - 100*230/400 = 147.5 degrees. The tick runs from
                // radius 130 to 150 around the centre, with its label at radius 120 shifted 10
                // left and up.
                for (int i = 0; 16 >= i; i++)
                {
                    double dValue = m_fRangeMin + (m_fRangeMax - m_fRangeMin) * i / 16;
                    double dAngle = 205 - ((dValue - m_fRangeMin) * 230 / (m_fRangeMax - m_fRangeMin));
                    Line theTick = new Line();

                    theTick.X2 = this.Width / 2 + XfromPolar(150, dAngle);
                    theTick.X1 = this.Width / 2 + XfromPolar(130, dAngle);
                    theTick.Y1 = this.Height / 2 - YfromPolar(130, dAngle);
                    theTick.Y2 = this.Height / 2 - YfromPolar(150, dAngle);

                    theTick.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                    theTick.StrokeThickness = 2;
                    Panel.SetZIndex(theTick, 110);
                    rootCanvas.Children.Add(theTick);

                    TextBlock theTextBlock = new TextBlock();
                    // The label is truncated toward zero, so a value of 62.5 shows as 62.
                    theTextBlock.Text = string.Format("{0}", (int)dValue);

                    theTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);

                    Canvas.SetLeft(theTextBlock, this.Width / 2 + XfromPolar(120, dAngle) - 10);
                    Canvas.SetTop(theTextBlock, this.Height / 2 - YfromPolar(120, dAngle) - 10);
                    Panel.SetZIndex(theTextBlock, 110);

                    rootCanvas.Children.Add(theTextBlock);

                }

                // The smaller dial is centred at 4/5 of the height and uses 9 marks over the same
                // range: ticks from radius 70 to 80, labels at 60.
                for (int i = 0; 8 >= i; i++)
                {
                    double dValue = m_fRangeMin + ((m_fRangeMax - m_fRangeMin) * i) / 8;
                    double dAngle = 205 - ((dValue - m_fRangeMin) * 230 / (m_fRangeMax - m_fRangeMin));
                    Line theTick = new Line();

                    theTick.X2 = this.Width / 2 + XfromPolar(80, dAngle);
                    theTick.X1 = this.Width / 2 + XfromPolar(70, dAngle);
                    theTick.Y1 = this.Height * 4 / 5 - YfromPolar(70, dAngle);
                    theTick.Y2 = this.Height * 4 / 5 - YfromPolar(80, dAngle);

                    theTick.Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
                    theTick.StrokeThickness = 2;
                    Panel.SetZIndex(theTick, 110);
                    rootCanvas.Children.Add(theTick);

                    TextBlock theTextBlock = new TextBlock();
                    theTextBlock.Text = string.Format("{0}", (int)dValue);

                    theTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);

                    Canvas.SetLeft(theTextBlock, this.Width / 2 + XfromPolar(60, dAngle) - 10);
                    Canvas.SetTop(theTextBlock, this.Height * 4 / 5 - YfromPolar(60, dAngle) - 10);
                    Panel.SetZIndex(theTextBlock, 110);

                    rootCanvas.Children.Add(theTextBlock);
                }
            }
        }

        private void UpdateNeedles()
        {
            MoveNeedle(m_fLowPressure, ref polyLowPressure);
            MoveNeedle(m_fHighPressure, ref polyHighPressure);
            MoveDeltaNeedle(Math.Abs(m_fHighPressure - m_fLowPressure), ref polyDeltaPressure);
        }

        private void MoveNeedle(float pressure, ref Polygon theNeedle)
        {
            // The tip (point 2) sits at radius 135 along the value's angle, and the base corners
            // (points 1 and 3) sit at radius 10, 40 degrees either side, so the polygon must hold
            // at least four points. Point is a value type, so each copy is edited and then written
            // back into the collection. Values outside the range are not clamped and swing past
            // the scale ends.
            double dAngle = 205 - ((pressure - m_fRangeMin) * 230 / (m_fRangeMax - m_fRangeMin));
            Point thePoint = theNeedle.Points[2];
            thePoint.X = this.Width / 2 + XfromPolar(135, dAngle);
            thePoint.Y = this.Height / 2 - YfromPolar(135, dAngle);
            theNeedle.Points[2] = thePoint;
            
            thePoint.X = this.Width / 2 + XfromPolar(10, dAngle + 40);
            thePoint.Y = this.Height / 2 - YfromPolar(10, dAngle + 40);
            theNeedle.Points[1] = thePoint;

            thePoint.X = this.Width / 2 + XfromPolar(10, dAngle - 40);
            thePoint.Y = this.Height / 2 - YfromPolar(10, dAngle - 40);
            theNeedle.Points[3] = thePoint;

        }

        private void MoveDeltaNeedle(float pressure, ref Polygon theNeedle)
        {
            // The difference uses the same RangeMin to RangeMax mapping as the main needles, drawn
            // on the smaller dial at 4/5 height with its tip at radius 60.
            double dAngle = 205 - ((pressure - m_fRangeMin) * 230 / (m_fRangeMax - m_fRangeMin));
            Point thePoint = theNeedle.Points[2];
            thePoint.X = this.Width / 2 + XfromPolar(60, dAngle);
            thePoint.Y = this.Height * 4 / 5 - YfromPolar(60, dAngle);
            theNeedle.Points[2] = thePoint;

            thePoint.X = this.Width / 2 + XfromPolar(10, dAngle + 40);
            thePoint.Y = this.Height * 4 / 5 - YfromPolar(10, dAngle + 40);
            theNeedle.Points[1] = thePoint;

            thePoint.X = this.Width / 2 + XfromPolar(10, dAngle - 40);
            thePoint.Y = this.Height * 4 / 5 - YfromPolar(10, dAngle - 40);
            theNeedle.Points[3] = thePoint;

        }

        private double XfromPolar(double radius, double angleDeg)
        {
            // Wraps the angle into 0 to 360, for example -25 becomes 335; cosine and sine give the
            // same result either way.
            while (0 > angleDeg)
            {
                angleDeg += 360.0;
            }
            while (360 < angleDeg)
            {
                angleDeg -= 360;
            }
            return radius * Math.Cos(angleDeg * Math.PI / 180.0);
        }

        private double YfromPolar(double radius, double angleDeg)
        {
            while (0 > angleDeg)
            {
                angleDeg += 360.0;
            }
            while (360 < angleDeg)
            {
                angleDeg -= 360;
            }
            return radius * Math.Sin(angleDeg * Math.PI / 180.0);
        }

        private void rootCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            RangeMax = m_fRangeMax;     // Draws the ticks again, removing any drawn before
        }
    }
}
