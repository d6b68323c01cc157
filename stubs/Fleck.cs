// Stand-in for the Fleck WebSocket server library, which the NuGet registry here does not serve.
// MainWindow.xaml.cs names only its namespace (`using Fleck;`) and calls none of its members.
namespace Fleck
{
}
