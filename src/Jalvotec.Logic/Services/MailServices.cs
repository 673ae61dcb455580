/*
 * Empty service class with only a parameterless constructor and no other members.
 */
namespace Jalvotec.Logic.Services
{
    class MailServices
    {
        public MailServices()
        {
        }
    }
}
