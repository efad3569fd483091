/*
 * Draws a two-state slide switch and keeps its look in step with a single boolean. Value can
 * change in two ways: when code sets Value, or when the user releases the mouse over the control,
 * which flips the state. Both paths raise PropertyChanged and then redraw. Only the mouse path
 * also raises Toggled. updateUI is the one place that turns the state and the two colours into
 * knob visibility and background fills.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;

namespace VirtualPanel_II
{
    /// <summary>
    /// Interaction logic for ucSwitch.xaml
    /// </summary>
    public partial class ucSwitch : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Switch state: true is on (the right knob is shown and the OnColor fill is used), false
        /// is off.
        /// </summary>
        bool m_bValue = false;
        /// <summary>
        /// OnColor and OffColor both start as blue, so until one of them is set the background
        /// looks the same in both states.
        /// </summary>
        Color m_cOnColor = Colors.Blue;
        Color m_cOffColor = Colors.Blue;


        /// <summary>
        /// Paints the four background shapes with the off colour, which matches the initial false
        /// state.
        /// </summary>
        public ucSwitch()
        {
            InitializeComponent();
            elBackLeft.Fill = new SolidColorBrush(m_cOffColor);
            recBackLeft.Fill = new SolidColorBrush(m_cOffColor);
            recBackRight.Fill = new SolidColorBrush(m_cOffColor);
            elBackRight.Fill = new SolidColorBrush(m_cOffColor);
        }

        public bool Value
        {
            get
            {
                return m_bValue;
            }
            set
            {
                m_bValue = value;
                updateUI();
                NotifyPropertyChanged("Value");
            }
        }

        /// <summary>
        /// A user click flips the state directly through the field, so the Value setter is skipped.
        /// Toggled handlers run before updateUI, which means they read the new Value while the old
        /// fills are still on screen.
        /// </summary>
        private void all_MouseUp(object sender, MouseButtonEventArgs e)
        {
            m_bValue = !m_bValue;
            NotifyPropertyChanged("Value");
            fireToggleEvent();
            // Stops the same release from also reaching parent elements' handlers.
            e.Handled = true; // avoid multiple raise events in layered UI elements
        }

        public event EventHandler Toggled;
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged( string propertyName )
        {

            // Copies the handler to a local before testing it, so an unsubscribe between the null
            // check and the call can't cause a null invocation.
            var handler = PropertyChanged;
            if ( handler != null )
            {
                handler( this, new PropertyChangedEventArgs( propertyName ) );
            }
        }

        private void fireToggleEvent()
        {
            if ( null != Toggled )
            {
                EventArgs args = new EventArgs();
                Toggled( this, args );
            }

            updateUI();
        }

        public Color OnColor
        {
            get
            {
                return m_cOnColor;
            }
            set
            {
                m_cOnColor = value;
                updateUI();
            }
        }

        public Color OffColor
        {
            get
            {
                return m_cOffColor;
            }
            set
            {
                m_cOffColor = value;
                updateUI();
            }
        }


        /// <summary>
        /// Picks one knob from the state and gives all four background shapes a new brush of the
        /// active colour. For example, with Value true and OnColor red, the right knob shows and
        /// the whole track is red.
        /// </summary>
        private void updateUI()
        {
            elSlideLeft.Visibility = m_bValue ? Visibility.Hidden : Visibility.Visible;
            elSlideRight.Visibility = m_bValue ? Visibility.Visible : Visibility.Hidden;
            elBackLeft.Fill = m_bValue ? new SolidColorBrush( m_cOnColor ) : new SolidColorBrush( m_cOffColor );
            recBackLeft.Fill = m_bValue ? new SolidColorBrush(m_cOnColor) : new SolidColorBrush(m_cOffColor);
            recBackRight.Fill = m_bValue ? new SolidColorBrush(m_cOnColor) : new SolidColorBrush(m_cOffColor);
            elBackRight.Fill = m_bValue ? new SolidColorBrush(m_cOnColor) : new SolidColorBrush(m_cOffColor);
        }
    }
}
