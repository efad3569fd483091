using System.IO.Ports;

namespace VirtualPanel_II
{
}
