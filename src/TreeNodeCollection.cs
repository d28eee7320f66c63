/*
 * Declares an empty class with no members or behavior.
 */
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace Garlelio
{
    class TreeNodeCollection
    {
    }
}
