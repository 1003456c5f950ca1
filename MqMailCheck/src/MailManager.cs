/*
 * Declares an empty class whose only member is a parameterless constructor.
 */
namespace MqMailCheck
{
    class MailManager
    {
        public MailManager()
        {
        }
    }
}
