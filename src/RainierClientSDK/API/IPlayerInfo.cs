/*
 * Player info objects refresh themselves from supplied match info.
 */
using SharedSDKUtils;

namespace RainierClientSDK {
    public interface IPlayerInfo {
        void Update(MatchInfo matchInfo);
    }
}
