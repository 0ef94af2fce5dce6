/*
 * Stub state whose entry, action and exit hooks return 0 and whose event and timeout checks return
 * the zero value of CPFStates, so it does no work.
 */
using Microsoft.SPOT;
using CPF;
using SWModules;

namespace CPFUnitTests
{
    class DummyState : StateBase
    {
        public override int doStateEntryActions()
        {
            return 0;
        }

        public override int doStateActions()
        {
            return 0;
        }

        public override CPFStates checkEvents()
        {
            return default(CPFStates);
        }

        public override int doExitActions(bool timedOut)
        {
            return 0;
        }

        public override CPFStates doTimeoutAction()
        {
            return default(CPFStates);
        }
    }
}
