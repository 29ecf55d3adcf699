/*
 * Two request kinds, Get and Post, implicitly numbered zero and one.
 */
namespace Enums
{
	public enum RequestType
	{
		Get, 
		Post
	}
}
