/*
 * Draws a thermometer whose mercury column and five scale labels are scaled to a configurable
 * temperature range. Setting the range redraws only the labels. Setting CurrentTemp redraws only
 * the mercury, so set RangeMin and RangeMax before CurrentTemp. Setting MercuryColor repaints both
 * the bulb and the column.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VirtualPanel_II
{
    /// <summary>
    /// Interaction logic for ucThermometer.xaml
    /// </summary>
    public partial class ucThermometer : UserControl
    {
        float m_fRangeMin = 0;
        float m_fRangeMax = 200;
        float m_fTemp = 200.0f;
		Color m_ColorMercury = Colors.Blue;


        public ucThermometer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the labels once the canvas has loaded, so they show the default 0 to 200 range
        /// even if no range is ever set.
        /// </summary>
        private void rootCanvas_Loaded(object sender, RoutedEventArgs e)
        {
            updateLabels();
        }

        public float RangeMin
        {
            get
            {
                return m_fRangeMin;
            }
            set
            {
                m_fRangeMin = value;
                updateLabels();
            }
        }

        public float RangeMax
        {
            get
            {
                return m_fRangeMax;
            }
            set
            {
                m_fRangeMax = value;
                updateLabels();
            }
        }

        public float CurrentTemp
        {
            get
            {
                return m_fTemp;
            }
            set
            {
                m_fTemp = value;
                updateMercury();
            }
        }

        public Color MercuryColor
        {
            get
            {
                return m_ColorMercury;
            }
            set
            {
                m_ColorMercury = value;
                eBottomBulb.Fill = new SolidColorBrush( m_ColorMercury );
                recMercury.Fill = new SolidColorBrush( m_ColorMercury );
            }
        }

        /// <summary>
        /// Puts labels at the minimum, the quarter points and the maximum of the range. For 0 to
        /// 200 this gives 0°, 50°, 100°, 150° and 200°.
        /// </summary>
        private void updateLabels()
        {
            lblTemp0.Content = string.Format( "{0}°", m_fRangeMin );
            lblTemp1.Content = string.Format( "{0}°", m_fRangeMin + ((m_fRangeMax - m_fRangeMin) / 4) );
            lblTemp2.Content = string.Format( "{0}°", m_fRangeMin + ((m_fRangeMax - m_fRangeMin) / 2) );
            lblTemp3.Content = string.Format( "{0}°", m_fRangeMax - ((m_fRangeMax - m_fRangeMin) / 4) );
            lblTemp4.Content = string.Format( "{0}°", m_fRangeMax );
        }

        /// <summary>
        /// Maps the temperature linearly onto 240 pixels of column. With range 0 to 200 and a
        /// temperature of 100: heightMod is 120, the height is 130 and the top is 130. The bottom
        /// edge is top plus height, which is 250 - h + h + 10 = 260 for any temperature, so the
        /// column grows upward from a fixed base.
        /// </summary>
        private void updateMercury()
        {
            float fTempRange = m_fRangeMax - m_fRangeMin;
            float heightMod = (m_fTemp - m_fRangeMin) * 240 / (fTempRange);
            recMercury.Height = (heightMod + 10);
            Canvas.SetTop( recMercury, 250 - (heightMod ));
        }
    }
}
