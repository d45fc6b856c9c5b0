using System;

namespace ElveZo
{
    /// <summary>
    /// iXML fields, one bit each, so that a set of fields fits in one ulong
    /// (iXMLTailWriter tests <c>fields &amp; (ulong)type</c>). 0 means "no field".
    /// WindowMain's HEAD_BIT_* constants carry the same values.
    /// </summary>
    [Flags]
    public enum iXMLParameterType : ulong
    {
        NOTE = 1UL << 0,
        PROJECT = 1UL << 1,
        TAPE = 1UL << 2,
        SCENE = 1UL << 3,
        TIMECODE_RATE = 1UL << 4,
        TIMECODE_FLAG = 1UL << 5,
        TAKE = 1UL << 6,
        BWFCodingHistory = 1UL << 7,
        BWFDescription = 1UL << 8,
        BWFOrigDate = 1UL << 9,
        BWFOrigTime = 1UL << 10,
        BWFOriginatorRef = 1UL << 11,
        BWFOriginator = 1UL << 12,
        BWFTimeReferenceLow = 1UL << 13,
        BWFTimeReferenceHigh = 1UL << 14,
        STMediaAlbum = 1UL << 15,
        STAudioCDName = 1UL << 16,
        STMediaComment = 1UL << 17,
        STAudioActor = 1UL << 18,
        STMediaCategoryPost = 1UL << 19,
        STMusicalCategory = 1UL << 20,
        STMediaTrackNumber = 1UL << 21,
        STMediaCompany = 1UL << 22,
        STMediaLibraryName = 1UL << 23,
        STMediaRecordingLocation = 1UL << 24,
        STMediaTrackTitle = 1UL << 25,
        STMediaArtist = 1UL << 26,
        STAudioSoundEditor = 1UL << 27,
        STMediaGenre = 1UL << 28,
        STAudioEpisode = 1UL << 29,
        STMediaRating = 1UL << 30,
        STAudioSyncpoint = 1UL << 31,
        STMediaLibraryManufacturerName = 1UL << 32,
        STSmfCopyRight = 1UL << 33,
        STAudioSoundMixer = 1UL << 34,
        STMusicalInstrument = 1UL << 35,
        STMediaRecordingMethod = 1UL << 36,
        STMusicalCharacter = 1UL << 37,
        STMusicalTempo = 1UL << 38,
        STMediaTemplateCategory = 1UL << 39,
        STMusicalStyle = 1UL << 40,
        BWFUmid = 1UL << 41,
        BWFFileSetTotalFiles = 1UL << 42
    }

    /// <summary>
    /// FLAC Vorbis comment fields, one bit each (FLACVorbisCommentWriter ORs them into a ulong).
    /// </summary>
    [Flags]
    public enum FlacVorbisCommentParameterType : ulong
    {
        NONE = 0,
        ALBUM = 1UL << 0,
        ARTIST = 1UL << 1,
        COMMENT = 1UL << 2,
        COMPOSER = 1UL << 3,
        CONTACT = 1UL << 4,
        COPYRIGHT = 1UL << 5,
        DATE = 1UL << 6,
        DESCRIPTION = 1UL << 7,
        GENRE = 1UL << 8,
        ISRC = 1UL << 9,
        LICENSE = 1UL << 10,
        LOCATION = 1UL << 11,
        ORGANIZATION = 1UL << 12,
        PUBLISHER = 1UL << 13,
        TITLE = 1UL << 14,
        TRACKNUMBER = 1UL << 15,
        VERSION = 1UL << 16
    }

    /// <summary>Kind of file a BextTransferWriter writes to.</summary>
    public enum BextWriterSource { UNKNOWN, WAVE, AIFF, ENCODED }

    /// <summary>Kind of file an AxmlTailWriter writes to.</summary>
    public enum AxmlTailWriterSource { UNKNOWN, WAVE, AIFF, ENCODED }

    /// <summary>Kind of file a CueTransferWriter writes to.</summary>
    public enum CueTransferWriterSource { UNKNOWN, WAVE, AIFF, ENCODED }

    /// <summary>Output format of a BassWriter.</summary>
    public enum SaveFormat { Wav, Mp3, Aac }
}
