/*
 * Exposes a source that enumerates player info objects as one sequence.
 */
using System.Collections.Generic;

namespace RainierClientSDK {
    public interface IPlayerInfoRetriever {
        IEnumerable<IPlayerInfo> GetAllPlayerInfos();
    }
}
