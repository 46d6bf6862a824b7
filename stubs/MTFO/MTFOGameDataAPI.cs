// Stand-in for MTFO: MTFO.API.MTFOGameDataAPI, the event raised for each datablock's JSON as the game data loads.
using System.Collections.Generic;

namespace MTFO.API
{
    /// <summary>
    /// A datablock's JSON is loading; a handler adds JSON items to jsonItemsToInject, which are injected into
    /// that datablock.
    /// </summary>
    public delegate void GameDataContentLoadEvent(string datablockName, string jsonContent, in List<string> jsonItemsToInject);

    public static class MTFOGameDataAPI
    {
        public static event GameDataContentLoadEvent OnGameDataContentLoad;

        /// <summary>The host: raises the event for one datablock and returns the JSON items the handlers added.</summary>
        public static List<string> InvokeGameDataContentLoad(string datablockName, string jsonContent)
        {
            List<string> jsonItemsToInject = new List<string>();
            GameDataContentLoadEvent handlers = OnGameDataContentLoad;
            if (handlers != null)
            {
                handlers(datablockName, jsonContent, in jsonItemsToInject);
            }

            return jsonItemsToInject;
        }
    }
}
