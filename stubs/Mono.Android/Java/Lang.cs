// Stand-in for the Android host (Mono.Android): Java.Lang.
namespace Java.Lang
{
	public class Object
	{
	}
}
