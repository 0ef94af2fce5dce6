using System;

namespace HWModules
{
    public class IridiumPosixSession
    {
        public string Username, Password, LoginPrompt, PasswordPrompt, CommandPrompt;
        public IridiumPosixSession(IridiumModem1 modem) { throw new NotImplementedException("issue 7"); }
        public int Connect(byte[] number) { throw new NotImplementedException("issue 7"); }
        public int Login() { throw new NotImplementedException("issue 7"); }
        public void Broadcast(string message) { throw new NotImplementedException("issue 7"); }
        public bool WaitForPrompt() { throw new NotImplementedException("issue 7"); }
        public int ZModemSendTransaction(string path) { throw new NotImplementedException("issue 7"); }
        public void Logout() { throw new NotImplementedException("issue 7"); }
        public void Disconnect() { throw new NotImplementedException("issue 7"); }
    }
}
