/*
 * Contract for being told whether a validation passed or failed.
 */
namespace Cyviria.MostraLog.ViewModel
{
	interface IValidationErrorObserver
	{
		void NotifyValidationResult(bool isValid);
	}
}
