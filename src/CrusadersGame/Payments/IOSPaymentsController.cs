
/*
 * Defines the iOS payments controller as a PaymentsController subclass whose parameterless
 * constructor adds no setup of its own.
 */
using Prime31;

using CrusadersGame.User;
using CrusadersGame.Defs;

using Engine.Data;
using Engine.Dialogs;
using CrusadersGame.Dialogs;
using CrusadersGame.GameScreen;
using Engine.UserLogin;

using CrusadersGame;

using CrusadersGame.Kong;

namespace CrusadersGame.Payments
{
	internal class IOSPaymentsController : PaymentsController
	{
		// the iOS solution for payments
		
		public IOSPaymentsController()
		{
		}
	}
}
