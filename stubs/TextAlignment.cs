// Stand-in for WPF's System.Windows.TextAlignment: PresentationCore doesn't exist under Mono.
namespace System.Windows
{
	public enum TextAlignment
	{
		Left,
		Right,
		Center,
		Justify
	}
}
