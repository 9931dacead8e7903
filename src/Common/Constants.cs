/*
 * Holds the event names that services emit and subscribe to through the event service, and the
 * state enums sent as each state-change event's payload.
 */
using System;

namespace BattleTestUtility.Common
{
    static class Constants
    {
        public static class Events
        {
            /// <summary>
            /// Its payload is the new data folder path as a string, not a state enum.
            /// </summary>
            public const String LubanData_DIR_CHANGED = "EVENT_LubanData_DIR_CHANGED";
            public const String LubanData_STATE_CHANGED = "EVENT_LubanData_STATE_CHANGED";
            public const String BattleServer_STATE_CHANGED = "EVENT_BattleServer_STATE_CHANGED";
            public const String GameClient_STATE_CHANGED = "EVENT_GameClient_STATE_CHANGED";
        }

        public enum LubanDataState
        {
            NotReady = 0,
            Loaded,
            Compiling,
            Updated,
            Error
        }

        public enum BattleServerState
        {
            Stopped = 0,
            Starting,
            Running,
            Updated,
            Error
        }

        public enum GameClientState
        {
            Stopped = 0,
            Running,
            Updated,
            Error
        }
    }
}
