/*
 * SignalR hub that lets a client fetch the server's UTC time and add or remove its own connection
 * from named groups; the lifecycle overrides only call the base hub.
 */
using Microsoft.AspNet.SignalR;
using System;
using System.Threading.Tasks;

namespace Telvevan.FibroViewLite.WindowsService.Hubs
{
    public class MessageHub : Hub
    {
        private IAuthenticationService _authService;

        public override Task OnConnected()
        {
            return base.OnConnected();
        }

        public override Task OnDisconnected(bool stopCalled)
        {
            return base.OnDisconnected(stopCalled);
        }

        public override Task OnReconnected()
        {
            return base.OnReconnected();
        }

        public MessageHub(IAuthenticationService authService)
        {
            _authService = authService;
        }


        public void Ping()
        {
            // Replies only to the calling connection, and the time text uses the server's current
            // culture format.
            Clients.Caller.ServerTimeCallback(DateTime.UtcNow.ToString());
        }

        public async Task JoinGroup(string groupName)
        {
            // "a,b" joins groups "a" and "b", but entries are not trimmed, so "a, b" joins " b".
            string[] groups = groupName.Split(',');
            foreach (string newGroup in groups)
            {
                await Groups.Add(Context.ConnectionId, newGroup);
            }
        }

        public async Task LeaveGroup(string groupName)
        {
            // The name is not split here, so "a,b" is removed as a single group name.
            await Groups.Remove(Context.ConnectionId, groupName);
        }
    }
}
