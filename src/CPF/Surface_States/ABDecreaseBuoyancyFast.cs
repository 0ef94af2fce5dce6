using System;
using SWModules;

namespace CPF.Surface_States
{
    public class ABDecreaseBuoyancyFast : StateBase
    {
        public ABDecreaseBuoyancyFast(string name) : base(name) { }
        public override int doStateEntryActions() { throw new NotImplementedException("issue 9"); }
        public override int doStateActions() { throw new NotImplementedException("issue 9"); }
        public override CPFStates checkEvents() { throw new NotImplementedException("issue 9"); }
        public override int doExitActions(bool timedOut) { throw new NotImplementedException("issue 9"); }
        public override CPFStates doTimeoutAction() { throw new NotImplementedException("issue 9"); }
    }
}
