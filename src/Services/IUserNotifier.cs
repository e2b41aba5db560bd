/*
 * Contract for passing a text notification on to the user.
 */
namespace Cyviria.MostraLog.Services
{
	interface IUserNotifier
    {
		void Notify(string notification);
    }
}
