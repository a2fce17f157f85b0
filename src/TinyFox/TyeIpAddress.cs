/*
 * Named unsigned 32-bit address values, where Any is zero.
 */
namespace TinyFox
{
	public enum TyeIpAddress : uint
	{
		Any = 0u,
		Localhost = 16777343u,
	}
}
