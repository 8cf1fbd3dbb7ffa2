/*
 * Declares an iOS payments controller whose empty constructor adds nothing beyond its base.
 */
namespace CrusadersGame.Payments
{
    class IOSPaymentsController : PaymentsController
    {
        public IOSPaymentsController()
        {
        }
    }
}
