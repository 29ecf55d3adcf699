/*
 * Seven outcomes; Success is first, so default(ResponseType) is Success.
 */
namespace Enums
{
	public enum ResponseType
	{
		Success,
		RequestError,
		PermissionDenied,
		PageNotFound,
		ServerError,
		ClientError,
		ParseError
	}
}
