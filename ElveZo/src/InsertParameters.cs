/*
 * Holds the import options and per-file format flags used during an import, plus a small record
 * pairing a string with a flag saying whether it was used.
 */
namespace ElveZo
{
  public class insertParameters
  {
    public double length;
    public bool isMP3IDv1, isMP3IDv2, isNmix, isIxml, isAxml, isOgg, isBext, isAif, isSNDM,
      isWAVId3, isWMA, isMP4, isFLAC, isList, isSSND, isFver, isComm, isName, isAuth,
      isAppl, isAnno, isAifID3, isCUE;
    public int countAxmlIndexes;
    public string AxmlFullDescription;
    public bool IgnoreInjectorPlaybackRegions;
    // The import options: "Decapitalize Descriptions", and the folder as the sound table stores it
    // (WindowMain.EncodePath; null stores the plain folder).
    public bool decapDescriptions;
    /// <summary>
    /// The constructor never sets this, so it stays null unless assigned, which stores the plain
    /// folder.
    /// </summary>
    public string storedFolder;

    public insertParameters()
    {
      length = 0;
      isMP3IDv1 = isMP3IDv2 = isNmix = isIxml = isAxml = isOgg = isBext = isAif = isSNDM = isWAVId3 = isWMA = isMP4 = isFLAC = isList = isCUE = false;
      isSSND = isFver = isComm = isName = isAuth = isAppl = isAnno = isAifID3 = false;
      countAxmlIndexes = 0;
      // Unlike the format flags, this option defaults to on.
      IgnoreInjectorPlaybackRegions = true;
      AxmlFullDescription = "";
    }
  }
  class dbxIndex
  {
    public bool UsedIndex;
    public string CreateIndex = "";
    /// <summary>
    /// Entries start marked unused unless the caller passes true.
    /// </summary>
    public dbxIndex(string createIndex, bool usedIndex = false)
    {
      CreateIndex = createIndex;
      UsedIndex = usedIndex;
    }
  }
}
