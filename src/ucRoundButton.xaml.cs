/*
 * A toggle button whose background shows its on or off state in one of two settable colours.
 * Clicking flips the state and raises SwitchStateChanged with a null sender and null arguments
 * before the colour is updated. Setting IsOn from code changes the colour but raises no event.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VirtualPanel_II
{
    /// <summary>
    /// Interaction logic for ucRoundButton.xaml
    /// </summary>
    public partial class ucRoundButton : UserControl
    {
        private bool m_SwitchState = false;
        private Color m_LightOffColor = Colors.DarkRed;
        private Color m_LightOnColor = Colors.Red;

        /// <summary>
        /// Shown only once Text is set; the constructor does not copy this default into the button.
        /// </summary>
        private string m_strText = "ON";

        public ucRoundButton()
        {
            InitializeComponent();
            SetTheLightColor();
        }

        public Color LightOffColor
        {
            get { return m_LightOffColor; }
            set
            {
                m_LightOffColor = value;
                SetTheLightColor();
            }
        }

        public Color LightOnColor
        {
            get { return m_LightOnColor; }
            set
            {
                m_LightOnColor = value;
                SetTheLightColor();
            }
        }

        public bool IsOn
        {
            get { return m_SwitchState; }
            set 
            {
                m_SwitchState = value;
                SetTheLightColor();
            }
        }

        private void SetTheLightColor()
        {
            if (m_SwitchState)
            {
                theButton.Background = new System.Windows.Media.SolidColorBrush(m_LightOnColor);
            }
            else
            {
                theButton.Background = new System.Windows.Media.SolidColorBrush(m_LightOffColor);
            }
        }

        private void theButton_Click(object sender, RoutedEventArgs e)
        {
            // Handlers already read the flipped IsOn, though the background still shows the old
            // colour until after they return.
            m_SwitchState = !m_SwitchState;
            if (null != SwitchStateChanged)
            {
                SwitchStateChanged(null, null);
            }
            SetTheLightColor();

        }

        public string Text
        {
            get { return m_strText; }
            set 
            {
                m_strText = value;
                theButton.Content = m_strText;
            }
        }

        //User can attach a call to this: SwitchStateChanged += new EventHandler(FunctionName)
        public event EventHandler SwitchStateChanged;


    }
}
