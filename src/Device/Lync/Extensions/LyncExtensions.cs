/*
 * Extends LyncClient with a way to read the user's default contact endpoint from their own contact
 * settings, and a Task wrapper around the Begin/End sign-in pair.
 */
using System.Threading.Tasks;
using Microsoft.Lync.Model;

namespace Device.Lync.Extensions
{
    public static class LyncExtensions
    {
        public static ContactEndpoint GetDefaultContactEndpoint(this LyncClient lync)
        {
            // When Self.Contact is null, the null-conditional skips the settings lookup and the
            // cast yields null.
            return (ContactEndpoint)lync.Self.Contact?.Settings[ContactSetting.DefaultContactEndpoint];
        }

        public static Task SignIn(this LyncClient lync, string username, string password)
        {
            // The username is passed twice, as both sign-in address and user name.
            return Task.Factory.FromAsync(
                lync.BeginSignIn(username, username, password, null, null), lync.EndSignIn);
        }
    }
}
