using System.Collections.Generic;
using System.Windows.Controls;

namespace ElveZo
{
    /// <summary>
    /// Pools of the marker controls drawn on the waveform, so that redrawing reuses them instead of
    /// creating new ones. Each pool holds at most the given number of items; a Get* call returns
    /// null when its pool is used up until the next Clear.
    /// </summary>
    public class MarkersManager
    {
        private readonly int maxCue;
        private readonly int maxRegion;
        private readonly int maxLoop;

        private readonly List<CueMarker> cueMarkers = new List<CueMarker>();
        // Index 0: IN (start) markers, index 1: OUT (end) markers.
        private readonly List<RegionMarker>[] regionMarkers = { new List<RegionMarker>(), new List<RegionMarker>() };
        private readonly List<LoopMarker>[] loopMarkers = { new List<LoopMarker>(), new List<LoopMarker>() };

        private int cueUsed;
        private readonly int[] regionUsed = new int[2];
        private readonly int[] loopUsed = new int[2];

        public MarkersManager(int cueCount, int regionCount, int loopCount)
        {
            maxCue = cueCount;
            maxRegion = regionCount;
            maxLoop = loopCount;
        }

        /// <summary>
        /// Makes every pooled marker available again and takes it off the panel it was drawn on.
        /// </summary>
        public void Clear()
        {
            foreach (CueMarker m in cueMarkers) Detach(m);
            for (int i = 0; i < 2; i++)
            {
                foreach (RegionMarker m in regionMarkers[i]) Detach(m);
                foreach (LoopMarker m in loopMarkers[i]) Detach(m);
                regionUsed[i] = 0;
                loopUsed[i] = 0;
            }
            cueUsed = 0;
        }

        public CueMarker GetCueMarkerItem()
        {
            if (cueUsed >= maxCue)
                return null;
            if (cueUsed == cueMarkers.Count)
                cueMarkers.Add(new CueMarker());
            return cueMarkers[cueUsed++];
        }

        public RegionMarker GetRegionMarkerItem(int subType)
        {
            int i = subType == Defines.MARKER_SUBTYPE_OUT ? 1 : 0;
            if (regionUsed[i] >= maxRegion)
                return null;
            if (regionUsed[i] == regionMarkers[i].Count)
                regionMarkers[i].Add(new RegionMarker(subType));
            return regionMarkers[i][regionUsed[i]++];
        }

        public LoopMarker GetLoopMarkerItem(int subType)
        {
            int i = subType == Defines.MARKER_SUBTYPE_OUT ? 1 : 0;
            if (loopUsed[i] >= maxLoop)
                return null;
            if (loopUsed[i] == loopMarkers[i].Count)
                loopMarkers[i].Add(new LoopMarker(subType));
            return loopMarkers[i][loopUsed[i]++];
        }

        private static void Detach(UserControl marker)
        {
            Panel panel = marker.Parent as Panel;
            if (panel != null)
                panel.Children.Remove(marker);
        }
    }
}
