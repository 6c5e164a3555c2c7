// Stand-in for the error codes of the native scanning library (ixmelix): the codes the
// program casts to int and compares.
namespace ixmelix
{
	public enum ErrorCode
	{
		OK,
		ScanFailed,
		ProjectFileError,
	}
}
