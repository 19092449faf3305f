/*
 * Works out how much cash was received and how much change is still owed after the machine has
 * dispensed some.
 */
namespace solbeto.Helper
{
    public static class CashMachineTender
    {
        public static double Received(double amount, double inserted)
        {
            return inserted > 0 ? inserted : amount;
        }

        public static double ChangeShort(double amount, double inserted, double changeDispensed)
        {
            if (inserted <= amount) return 0;
            var due = inserted - amount - changeDispensed;
            // Example: 80 due, 100 inserted and 15 dispensed returns 5; leftovers of 0.001 or less
            // count as nothing owed.
            return due > 0.001 ? due : 0;
        }
    }
}
