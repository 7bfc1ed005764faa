// Stand-in of BeOpen.Front.UI: the front calls the plug-in from its one UI thread, so the callback runs on the calling thread.
using System;

namespace BeOpen.Front.UI
{
    public static class UiDispatcher
    {
        public static void DispatcherCallback(Action callback)
        {
            callback();
        }
    }
}
