/*
 * Handles edits made in the details grid, where each row pairs a field name in column 0 with its
 * value in column 1 for the sound selected in the results grid. EditDetails does the main work. It
 * is reached from dgdDetails_CellEditEnding, or called directly with a row and a value. It checks
 * the edit and writes the new value into the audio file's own metadata (BEXT, ID3, FLAC Vorbis
 * comments, iXML), then into the database, and copies it back into the results and details rows.
 * Rows without a database id take a separate path that can only rename a file or write
 * descriptions. The other members are helpers around that flow: validation, a missing-file check,
 * dimming of read-only rows, the F2 and Escape keys, context-menu command bindings, and the
 * auto-complete manager used when Tab moves to the next field.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ElveZo.Chunks;
using ElveZo.Chunks.Writers;
using ElveZo.Windows;

namespace ElveZo {
    public partial class WindowMain : Window {
        #region Methods

        /// <summary>
        /// Applies one details edit, either from a grid edit event (e set) or from a direct call (e
        /// null, dr and newDetailsValue set); in the direct case dr must not be null because its
        /// DataContext is read. Every refusal sets e.Cancel when an event is present, so the grid
        /// drops the typed text. With one result selected it writes file metadata and then the
        /// database; with several it runs a batch under a progress dialog; rows without an id are
        /// handled as plain files. The metadata viewer is refreshed only when the method runs to
        /// its end.
        /// </summary>
        public void EditDetails(DataGridCellEditEndingEventArgs e, DataGridRow dr = null, string newDetailsValue = "") {
            string fieldName;
            string newValue;
            DatabaseController dbcupd;
            int rowsCount;

            // Playback is paused and the BASS player shut down before any file is touched, so the
            // audio file is not held open while it is renamed or rewritten.
            _SoundPlayer.Pause();
            _SoundPlayer.KillBASS();

            // Reversed or extracted temp files are refused outright, with a beep and a status
            // mark.
            if ( IsReversed || IsExtracted ) {
                System.Media.SystemSounds.Beep.Play();
                SetMark( "Not Allowed with Temp Files!" );
                if ( e != null ) {
                    e.Cancel = true;
                }
                return;
            }

            // The edited details row comes from the editing element when there is an event,
            // otherwise from the row passed in.
            DataRowView dw = null;
            if ( e != null ) {
                dw = ( DataRowView )e.EditingElement.DataContext;
            } else {
                dw = ( DataRowView )dr.DataContext;
            }

            // A null row view ends the method without any edit, apart from the metadata refresh at
            // the end.
            if ( dw != null ) {
                newValue = "";
                if ( e != null ) {
                    var tb = e.EditingElement as TextBox;
                    newValue = tb.Text;
                } else {
                    newValue = newDetailsValue;
                }

                // Column 0 holds the field label. It is lower-cased here and, further down, spaces
                // become underscores, so "Track Title" turns into "track_title", the form used for
                // setting lookups, writer checks and database columns.
                fieldName = Convert.ToString( dw.Row[0] ).ToLower();

                // A non-empty id means the sound is in the database. Otherwise the else branch
                // near the end treats the edit as a change to a plain file on disk.
                if ( Convert.ToString( dw.Row["id"] ).Length > 0 ) {
                    dbcupd = null;
                    // While the import worker is busy, a separate DatabaseController is used so
                    // the update does not share the importer's connection object; otherwise the
                    // shared dbc is used.
                    if ( ImportWorker != null && ImportWorker.IsBusy == true ) {
                        //  create new instance
                        dbcupd = new DatabaseController();
                    } else {
                        dbcupd = dbc;
                    }
                    // Without UPDATE privilege the edit is reverted in the else branch further
                    // down.
                    if ( ChkPrevileges( "UPDATE", dbcupd, true ) ) {
                        // A rejected value is reverted and the edit cancelled;
                        // validateForDetailsUpdate has already shown the reason.
                        if ( !validateForDetailsUpdate( fieldName, newValue ) ) {
                            //  cancel
                            dw.Row[1] = dw.Row[1];
                            if ( e != null ) {
                                e.Cancel = true;
                            }
                            return;
                        }
                        // From here on fieldName is lower case with underscores.
                        fieldName = fieldName.Replace( " ", "_" );
                        // The number of selected results decides the path: exactly one runs the
                        // single-file writers, more than one runs the batch, and zero does
                        // neither.
                        rowsCount = dataGridResults.SelectedItems.Count;
                        // Description edits are blocked for any selected file that belongs to a
                        // split set, checked before anything is written.
                        if ( fieldName.ToLower().Equals( "description" ) ) {
                            bool f = false;
                            for ( int i = 0; i < dataGridResults.SelectedItems.Count; i++ ) {
                                DataRowView drw = dataGridResults.SelectedItems[i] as DataRowView;
                                // Each selected results row gives its id, its channel count and
                                // its path.
                                int id = Convert.ToInt32( drw["id"] );
                                int channels = Convert.ToInt32( drw["channels"] );
                                // The stored folder is decrypted, mapped by substPath, then joined
                                // to the file name with a backslash.
                                var completePath = substPath( Encryption.Decrypt( Convert.ToString( drw["Folder"] ) ) ) + "\\" + Convert.ToString( drw["filename"] );
                                // Only local files that exist are checked; web paths and missing
                                // files are passed over.
                                if ( System.IO.File.Exists( completePath ) && !completePath.Contains( "http" ) ) {
                                    // In tab state 3 the channel count is read from the file
                                    // itself instead of from the row.
                                    if ( TabState == 3 ) {
                                        channels = getChannels( completePath );
                                    }
                                    List<SelectedRow> splittedFiles = new List<SelectedRow>();
                                    splittedFiles.AddRange( GetSplitItems( completePath, channels ) );
                                    // f becomes true when GetSplitItems returns an entry whose
                                    // full path equals completePath, ignoring case, and whose id
                                    // equals this row's id. That marks the file as part of a split
                                    // set.
                                    foreach ( SelectedRow sel in GetSplitItems( completePath, channels ) ) {
                                        foreach ( SelectedRow sel2 in splittedFiles ) {
                                            if ( sel2.sFullPath.ToUpper().CompareTo( completePath.ToUpper() ) == 0 && sel2.id == id ) {
                                                f = true;
                                                break;
                                            }
                                        }
                                        if ( f ) {
                                            break;
                                        }
                                    }
                                    // One split file is enough to refuse the whole description
                                    // edit for every selection; f is never reset between rows, so
                                    // the first hit ends the method.
                                    if ( f ) {
                                        ShowError( "Renaming of Descriptions is NOT allowed for Split Files currently!", Utils.TruncatePath( completePath, 60 ) );
                                        if ( e != null ) {
                                            e.Cancel = true;
                                        }
                                        return;
                                    }
                                }
                            }
                        }
                        // Single selection: the value is written to the file's metadata and then
                        // stored in the database.
                        if ( rowsCount == 1 ) {
                            DataRowView drw = dataGridResults.SelectedItems[0] as DataRowView;
                            // For an event the row comes from the details grid's selection; for a
                            // direct call the row passed in is used.
                            DataGridRow dgr = dr;
                            if ( e != null ) {
                                dgr = DataGridHelper.GetSelectedRow( dgdDetails );
                            }
                            var irow = dgdDetails.SelectedIndex;
                            DataRowView drvp = null;
                            // A row whose DataContext is not a DataRowView, or a null row, lands
                            // in the catch; the error is logged and the edit cancelled.
                            try {
                                drvp = ( DataRowView )dgr.DataContext;
                            } catch ( Exception ex ) {
                                Utils.LogWrite( LogEventType.Error, ex.Message );
                                if ( e != null ) {
                                    e.Cancel = true;
                                }
                                return;
                            }
                            // The field and value cells of the edited row, used below to leave
                            // edit mode and disable the value cell when the edit fails.
                            var columnField = DataGridHelper.GetCell( dgdDetails, irow, 0 );
                            var columnValue = DataGridHelper.GetCell( dgdDetails, irow, 1 );
                            var completePath = substPath( Encryption.Decrypt( Convert.ToString( drw["Folder"] ) ) ) + "\\" + Convert.ToString( drw["fileName"] );
                            // Paths that start with "http" are web files and cannot be edited; the
                            // method only beeps and sets a mark.
                            if ( completePath.StartsWith( "http" ) ) {
                                System.Media.SystemSounds.Beep.Play();
                                SetMark( "Cloud File Editing Denied!" );
                                return;
                            }

                            // A missing file cannot be written, so the value is reverted, the cell
                            // locked and the edit cancelled.
                            if ( !System.IO.File.Exists( completePath ) ) {
                                ShowError( "Missing File!!", completePath );
                                // Assigning the stored value to the column again raises the row's
                                // change notification, so the bound cell shows the stored value
                                // instead of the typed one.
                                dw.Row[1] = dw.Row[1];
                                columnValue.IsEnabled = false;
                                columnValue.IsEditing = false;
                                if ( e != null ) {
                                    e.Cancel = true;
                                }
                                return;
                            }

                            // The format flags select the writers: BEXT and iXML for wave or AIFF,
                            // ID3 for wave, AIFF or MP3, Vorbis comments for FLAC.
                            bool isWave = Utils.isWaveFile( completePath );
                            bool isAiff = Utils.isAiffFile( completePath );
                            bool isMp3 = Utils.isMP3File( completePath );
                            bool isFlac = Utils.isFlacFile( completePath );
                            // ID3 writes are refused for files under a Dropbox or Google Drive
                            // path while that sync process runs. Because && binds tighter than ||,
                            // either pair of path and process is enough on its own.
                            if ( settings.IsEditID3Enable && ID3ChunkWriter.CheckFieldInList( fieldName, isWave | isAiff ) ) {
                                if ( completePath.ToLower().Contains( "dropbox" ) && IsProcessRunnning( "Dropbox" ) ||
                                     completePath.ToLower().Contains( "google drive" ) && IsProcessRunnning( "googledrivesync" ) ) {
                                    ShowError(
                                        "Editing the ID3 chunk is NOT allow for files in Dropbox OR Google Drive currently to avoid sync issues!!",
                                        "TIP: Turn OFF 'Edit ID3 Chunk' in the Chunks Settings window to be able to edit this field in these locations OR shut off the Synced Folder Process." );
                                    dw.Row[1] = dw.Row[1];
                                    if ( e != null ) {
                                        e.Cancel = true;
                                    }

                                    columnValue.IsEditing = false;
                                    return;
                                }
                            }

                            // For file names the stored extension is added when the typed name
                            // lacks it; for example "kick" with ".wav" becomes "kick.wav".
                            if ( fieldName.ToLower().Equals( "filename" ) && fileextension.Length > 0 && !newValue.Contains( fileextension ) ) {
                                newValue += fileextension;
                            }

                            // Nothing is written when the value is unchanged; the else branch
                            // further down only reverts the cell.
                            if ( newValue.Equals( Convert.ToString( dw.Row[1] ) ) == false ) {
                                // Waveform work is cancelled before the file is moved or
                                // rewritten. The current MyWaveForm instance is saved first and
                                // put back afterwards, so the same instance is current after the
                                // cancel.
                                MyWaveForm myForm = MyWaveForm.Instance;
                                WaveformEngine.Instance.CancelAsync = true;
                                MyWaveForm.Instance = myForm;
                                // A file name change renames the file on disk and the cached
                                // waveform file that goes with it.
                                if ( fieldName.ToLower().Equals( "filename" ) ) {
                                    //  check the physical file
                                    string fn2 = substPath( Encryption.Decrypt( Convert.ToString( drw["Folder"] ) ) ) + "\\" + newValue;
                                    // The base name is the new name up to its last dot, or the
                                    // whole name if it has none; "kick.wav" gives "kick".
                                    int dot = newValue.LastIndexOf( "." );
                                    string fn;
                                    if ( dot == -1 ) {
                                        fn = newValue;
                                    } else {
                                        fn = newValue.Substring( 0, dot );
                                    }
                                    string sWF;
                                    // The new .wf file goes into the folder of sCachePath. For
                                    // "C:\cache\old.wf" and "kick.wav" the result is
                                    // "C:\cache\kick.wf". A cache path without a backslash is used
                                    // whole as the folder.
                                    int lastBS = sCachePath.LastIndexOf( "\\" );
                                    if ( lastBS == -1 ) {
                                        sWF = sCachePath + "\\" + fn + ".wf";
                                    } else {
                                        sWF = sCachePath.Substring( 0, lastBS ) + "\\" + fn + ".wf";
                                    }
                                    // A failed move cancels the whole edit before the database is
                                    // touched, so the record never names a file that does not
                                    // exist.
                                    try {
                                        if ( System.IO.File.Exists( completePath ) ) {
                                            System.IO.File.Move( completePath, fn2 );
                                        }
                                    } catch ( Exception ex ) {
                                        ShowError( string.Format( "Can't rename file {0}", fn2 ), ex.Message );
                                        dw.Row[1] = dw.Row[1];
                                        columnValue.IsEnabled = false;
                                        columnValue.IsEditing = false;
                                        if ( e != null ) {
                                            e.Cancel = true;
                                        }
                                        return;
                                    }
                                    // Errors with the waveform cache file are only reported. The
                                    // audio file has already been renamed, so the database update
                                    // still runs.
                                    try {
                                        // Any file already at the new .wf name is deleted first,
                                        // because File.Move does not overwrite.
                                        if ( System.IO.File.Exists( sWF ) ) {
                                            System.IO.File.Delete( sWF );
                                        }
                                        if ( System.IO.File.Exists( sCachePath ) ) {
                                            System.IO.File.Move( sCachePath, sWF );
                                        }
                                    } catch ( Exception ex ) {
                                        ShowError( string.Format( "Can't rename file {0}", sWF ), ex.Message );
                                    }
                                } else {
                                    // Every other field goes to each metadata block that supports
                                    // it, in order: BEXT, ID3, FLAC, iXML. isOK carries the result
                                    // of each writer.
                                    bool isOK = true;
                                    // BEXT is written only for wave or AIFF files, when BEXT
                                    // editing is on, and only for fields BextTransferWriter
                                    // accepts.
                                    if ( settings.IsEditBEXTEnable && ( isWave | isAiff ) && BextTransferWriter.CheckFieldInList( fieldName ) ) {
                                        BextChunk bextChunk = null;
                                        // The chunk is read with one writer, which is disposed,
                                        // and written back with a second writer opened on the same
                                        // path.
                                        using ( BextTransferWriter bextWriter = new BextTransferWriter() ) {
                                            if ( bextWriter.Open( completePath ) ) {
                                                bextChunk = bextWriter.Bext;
                                            }
                                        }
                                        if ( bextChunk != null ) {
                                            // Only description and originator keep isOK true. For
                                            // original date, originator ref and timecode the value
                                            // is set on the chunk, but the cleared isOK skips the
                                            // write below.
                                            switch ( fieldName.Replace( " ", "_" ).ToLower() ) {
                                                case "description":
                                                    bextChunk.Description = newValue;
                                                    break;
                                                case "original_date":
                                                    isOK = false;
                                                    bextChunk.OriginationDate = newValue;
                                                    break;
                                                case "originator":
                                                    bextChunk.Originator = newValue;
                                                    break;
                                                case "originator_ref":
                                                    isOK = false;
                                                    bextChunk.OriginatorReference = newValue;
                                                    break;
                                                case "timecode":
                                                    isOK = false;
                                                    bextChunk.OriginationTime = newValue;
                                                    break;
                                            }
                                            if ( settings.IsEditBEXTEnable & isOK ) {
                                                using ( BextTransferWriter bextWriter = new BextTransferWriter() ) {
                                                    if ( bextWriter.Open( completePath ) ) {
                                                        isOK = bextWriter.Write( bextChunk );
                                                    }
                                                }
                                                // A failed BEXT write locks the cell and cancels the
                                                // edit, but the method goes on to the remaining
                                                // writers and the database update.
                                                if ( !isOK ) {
                                                    dw.Row[1] = dw.Row[1];
                                                    columnValue.IsEnabled = false;
                                                    columnValue.IsEditing = false;
                                                    if ( e != null ) {
                                                        e.Cancel = true;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // ID3 is written for MP3 files whatever the setting says. For
                                    // wave and AIFF it needs ID3 editing enabled, and in every
                                    // case the field must be in the writer's list for that format.
                                    if ( ( ( settings.IsEditID3Enable && ( isWave | isAiff ) ) | isMp3 ) && ID3ChunkWriter.CheckFieldInList( fieldName, isWave | isAiff ) ) {
                                        using ( ID3ChunkWriter id3w = new ID3ChunkWriter( completePath ) ) {
                                            // The writer is first filled from the whole details
                                            // table so the other tag values are kept, and then
                                            // only the edited field is changed.
                                            id3w.FillFromDetails( detailsTable );
                                            isOK = id3w.setNewValue( fieldName, newValue, isWave | isAiff );
                                            if ( !isOK ) {
                                                dw.Row[1] = dw.Row[1];
                                                columnValue.IsEnabled = false;
                                                columnValue.IsEditing = false;
                                                if ( e != null ) {
                                                    e.Cancel = true;
                                                }
                                            }
                                        }
                                    }
                                    // A FLAC field is written only when GetFlacParameterType maps
                                    // it; 0 means no Vorbis comment for that field.
                                    if ( isFlac ) {
                                        ulong flacField = FLACVorbisCommentWriter.GetFlacParameterType( fieldName );
                                        if ( flacField != 0 ) {
                                            using ( FLACVorbisCommentWriter flacVorbisCommentWriter = new FLACVorbisCommentWriter() ) {
                                                if ( flacVorbisCommentWriter.Open( completePath ) ) {
                                                    flacVorbisCommentWriter.FillFromDetails( detailsTable );
                                                    flacVorbisCommentWriter.SetFlacParameter( ( FlacVorbisCommentParameterType )flacField, newValue );
                                                    // A failed Vorbis comment write reverts the cell and
                                                    // returns, so the database is not updated.
                                                    if ( !flacVorbisCommentWriter.Write() ) {
                                                        dw.Row[1] = dw.Row[1];
                                                        columnValue.IsEnabled = false;
                                                        columnValue.IsEditing = false;
                                                        if ( e != null ) {
                                                            e.Cancel = true;
                                                        }
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    // iXML is written for wave and AIFF when iXML editing is on
                                    // and the field maps to a nonzero iXML parameter.
                                    if ( settings.IsEditiXMLEnable && ( isWave | isAiff ) ) {
                                        ulong iXmlField = iXMLTailWriter.GetiXMLParameterType( fieldName );
                                        if ( iXmlField != 0 ) {
                                            using ( iXMLTailWriter iXmlTailWriter = new iXMLTailWriter() ) {
                                                if ( iXmlTailWriter.Open( completePath ) ) {
                                                    // The details table is copied into the iXML only
                                                    // when no Steinberg iXML exists. An existing one is
                                                    // kept and only the edited field changes.
                                                    if ( !iXmlTailWriter.iXMLSteinbergExists ) {
                                                        iXmlTailWriter.FillFromDetails( detailsTable );
                                                    }
                                                    iXmlTailWriter.SetiXMLParameter( ( iXMLParameterType )iXmlField, newValue );
                                                    // The value is also passed to the media
                                                    // album-or-company setter along with the plain
                                                    // parameter.
                                                    iXmlTailWriter.SetiXMLSTMediaAlbumOrCompany( ( iXMLParameterType )iXmlField, newValue );
                                                    // A failed iXML write reverts and returns before the
                                                    // database update.
                                                    if ( !iXmlTailWriter.Write() ) {
                                                        dw.Row[1] = dw.Row[1];
                                                        columnValue.IsEnabled = false;
                                                        columnValue.IsEditing = false;
                                                        if ( e != null ) {
                                                            e.Cancel = true;
                                                        }
                                                        return;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // A nonzero result from UpdateSoundField counts as success. Then
                                // the results row, keyed by the underscore field name, and the
                                // details cell both take the new value. With a zero result the
                                // grids are left as they were.
                                if ( dbcupd.UpdateSoundField( Convert.ToString( dw.Row["id"] ), fieldName, Convert.ToString( newValue ) ) != 0 ) {
                                    drw.Row[fieldName] = Convert.ToString( newValue );
                                    dw.Row[1] = newValue;
                                    // For MP3 files a track title also becomes the description, in
                                    // the results row, in the database and in the details row
                                    // whose label is "Description" in any case.
                                    if ( fieldName == "track_title" & isMp3 ) {
                                        drw.Row["description"] = Convert.ToString( newValue );
                                        dbcupd.UpdateSoundField( Convert.ToString( dw.Row["id"] ), "description", Convert.ToString( newValue ) );
                                        for ( int i = 0; i < dgdDetails.Items.Count; i++ ) {
                                            DataRowView dataRowView = dgdDetails.Items[i] as DataRowView;
                                            if ( dataRowView != null && string.Equals( Convert.ToString( dataRowView.Row[0] ), "Description", StringComparison.OrdinalIgnoreCase ) ) {
                                                dataRowView.Row[1] = newValue;
                                            }
                                        }
                                    }
                                    SetMark( "Value Updated!" );
                                }
                            } else {
                                // An unchanged value only refreshes the cell from the stored
                                // value.
                                dw.Row[1] = dw.Row[1];
                            }
                        } else if ( rowsCount > 1 && newValue != Convert.ToString( dw.Row[1] ) ) {
                            //  multiple
                            if ( Convert.ToString( dw.Row[0] ).ToLower().Equals( "filename" ) ) {
                                // Renaming is refused when several results are selected.
                                dw.Row[1] = dw.Row[1];
                                ShowMessage( LogEventType.Warning, "Multiple files are Selected!!", "File Renaming is NOT allowed with this case!!" );
                                if ( e != null ) {
                                    e.Cancel = true;
                                }
                                return;
                            }
                            // The batch is gathered first. dictExtensions holds each distinct
                            // lower-case extension, and obsItems the files that will be updated.
                            // Web paths and missing files are left out.
                            var dictExtensions = new Dictionary<string, string>();
                            var obsItems = new List<SelectedRow>();
                            for ( int i = 0; i < dataGridResults.SelectedItems.Count; i++ ) {
                                DataRowView drw = dataGridResults.SelectedItems[i] as DataRowView;
                                int id = Convert.ToInt32( drw["id"] );
                                string completePath = substPath( Encryption.Decrypt( Convert.ToString( drw["Folder"] ) ) ) + "\\" + Convert.ToString( drw["filename"] );
                                if ( System.IO.File.Exists( completePath ) && !completePath.Contains( "http" ) ) {
                                    string ext = System.IO.Path.GetExtension( completePath ).ToLower();
                                    if ( !dictExtensions.ContainsKey( ext ) ) {
                                        dictExtensions.Add( ext, ext );
                                    }
                                    bool isWave = Utils.isWaveFile( completePath );
                                    bool isAiff = Utils.isAiffFile( completePath );
                                    bool isMp3 = Utils.isMP3File( completePath );
                                    bool isFLAC = Utils.isFlacFile( completePath );
                                    // Files caught by the sync-folder rule are reported and left
                                    // out of obsItems, so the batch goes on without them. Their
                                    // extension has already been recorded.
                                    if ( settings.IsEditID3Enable && ID3ChunkWriter.CheckFieldInList( fieldName, isWave | isAiff ) ) {
                                        if ( completePath.ToLower().Contains( "dropbox" ) && IsProcessRunnning( "Dropbox" ) ||
                                             completePath.ToLower().Contains( "google drive" ) && IsProcessRunnning( "googledrivesync" ) ) {
                                            ShowError(
                                                "Editing the ID3 chunk is NOT allow for files in Dropbox OR Google Drive currently to avoid sync issues!!",
                                                "Turn OFF 'Edit ID3 Chunk' in the Chunks Settings window OR KILL the synced folder process to be able to edit this field in these locations." );
                                            continue;
                                        }
                                    }
                                    var obItem = new SelectedRow();
                                    obItem.id = id;
                                    obItem.sSourceFilename = completePath;
                                    obsItems.Add( obItem );
                                    // A second extension stops the gathering at once, because the
                                    // check below then refuses the whole batch.
                                    if ( dictExtensions.Count() > 1 ) {
                                        break;
                                    }
                                }
                            }
                            // Batch edits need every selected file to share one extension; for
                            // example .wav and .mp3 together are refused.
                            if ( dictExtensions.Count() > 1 ) {
                                dw.Row[1] = dw.Row[1];
                                ShowMessage( LogEventType.Warning, "Multiple File Types are Selected!!",
                                    "Multi-Select Editing is NOT Allowed unless all Selected files are the same File [type]." );
                                if ( e != null ) {
                                    e.Cancel = true;
                                }
                                return;
                            }
                            int currentRow = 0;
                            // The field name is taken again from the label with its displayed
                            // case, and only spaces are replaced; "Track Title" becomes
                            // "Track_Title".
                            fieldName = Convert.ToString( dw.Row[0] );
                            fieldName = fieldName.Replace( " ", "_" );
                            // The loop runs in ProgressDialog.Execute. Files are processed one at
                            // a time, and each writer failure skips to the next file, so that
                            // file's database row is left unchanged.
                            ProgressDialogResult p = ProgressDialog.Execute( this, "Updating Values...", () => {
                                foreach ( var item in obsItems ) {
                                    var id = item.id;
                                    string completePath = item.sSourceFilename;

                                    // Progress is the share of the selected count already done,
                                    // plus 0.05, truncated. With 4 selected, the second file
                                    // reports (int)(1/4*100+0.05) = 25. The first file always
                                    // reports 0.
                                    ProgressDialog.Current.ReportWithCancellationCheck(
                                        ( int )( ( ( double )currentRow / ( double )rowsCount * 100 ) + 0.05 ), "{0}",
                                        System.IO.Path.GetFileName( completePath ) );
                                    currentRow++;

                                    // The file is checked again here because it can disappear
                                    // between gathering and processing.
                                    if ( !System.IO.File.Exists( completePath ) ) {
                                        ShowError( "Missing File!!", completePath );
                                        continue;
                                    }

                                    bool isWave = Utils.isWaveFile( completePath );
                                    bool isAiff = Utils.isAiffFile( completePath );
                                    bool isMp3 = Utils.isMP3File( completePath );
                                    bool isFLAC = Utils.isFlacFile( completePath );
                                    var isOK = true;
                                    // Same BEXT rules as the single-file path: the three date,
                                    // reference and time fields clear isOK and are not written. A
                                    // failed write skips this file.
                                    if ( settings.IsEditBEXTEnable && ( isWave | isAiff ) && BextTransferWriter.CheckFieldInList( fieldName ) ) {
                                        BextChunk bextChunk = null;
                                        using ( BextTransferWriter bextWriter = new BextTransferWriter() ) {
                                            if ( bextWriter.Open( completePath ) ) {
                                                bextChunk = bextWriter.Bext;
                                            }
                                        }
                                        if ( bextChunk != null ) {
                                            switch ( fieldName.Replace( " ", "_" ).ToLower() ) {
                                                case "description":
                                                    bextChunk.Description = newValue;
                                                    break;
                                                case "original_date":
                                                    isOK = false;
                                                    bextChunk.OriginationDate = newValue;
                                                    break;
                                                case "originator":
                                                    bextChunk.Originator = newValue;
                                                    break;
                                                case "originator_ref":
                                                    isOK = false;
                                                    bextChunk.OriginatorReference = newValue;
                                                    break;
                                                case "timecode":
                                                    isOK = false;
                                                    bextChunk.OriginationTime = newValue;
                                                    break;
                                            }
                                            if ( settings.IsEditBEXTEnable & isOK ) {
                                                using ( BextTransferWriter bextWriter = new BextTransferWriter() ) {
                                                    if ( bextWriter.Open( completePath ) ) {
                                                        isOK = bextWriter.Write( bextChunk );
                                                    }
                                                }
                                                if ( !isOK ) {
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                    if ( ( ( settings.IsEditID3Enable && ( isWave | isAiff ) ) | isMp3 ) && ID3ChunkWriter.CheckFieldInList( fieldName, isWave | isAiff ) ) {
                                        using ( ID3ChunkWriter id3w = new ID3ChunkWriter( completePath ) ) {
                                            // In batch mode the ID3 writer fills from the stored
                                            // result with this id instead of the details table.
                                            // When FillFromResults returns false, ID3 is not
                                            // touched and processing goes on.
                                            bool isExists = id3w.FillFromResults( id );
                                            if ( isExists ) {
                                                isOK = id3w.setNewValue( fieldName, newValue, isWave | isAiff );
                                                if ( !isOK ) {
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                    if ( isFLAC ) {
                                        ulong flacField = FLACVorbisCommentWriter.GetFlacParameterType( fieldName );
                                        if ( flacField != 0 ) {
                                            using ( FLACVorbisCommentWriter flacVorbisCommentWriter = new FLACVorbisCommentWriter() ) {
                                                //  we let do it on main thread
                                                System.Windows.Application.Current.Dispatcher.Invoke( new Action( () => {
                                                    if ( flacVorbisCommentWriter.Open( completePath ) ) {
                                                        flacVorbisCommentWriter.FillFromResults( id );
                                                        flacVorbisCommentWriter.SetFlacParameter( ( FlacVorbisCommentParameterType )flacField, newValue );
                                                        isOK = flacVorbisCommentWriter.Write();
                                                    }
                                                }
                                                ) );
                                                // A failed Vorbis comment write skips this file.
                                                if ( !isOK ) {
                                                    continue;
                                                }
                                            }
                                        }
                                    }
                                    if ( settings.IsEditiXMLEnable && ( isWave | isAiff ) ) {
                                        ulong iXmlField = iXMLTailWriter.GetiXMLParameterType( fieldName );
                                        if ( iXmlField != 0 ) {
                                            // isOK is cleared first, so a file the iXML writer
                                            // cannot open counts as a failure and is skipped.
                                            // Unlike the single-file path, no details table is
                                            // copied in.
                                            isOK = false;
                                            using ( iXMLTailWriter iXmlTailWriter = new iXMLTailWriter() ) {
                                                if ( iXmlTailWriter.Open( completePath ) ) {
                                                    iXmlTailWriter.SetiXMLParameter( ( iXMLParameterType )iXmlField, newValue );
                                                    iXmlTailWriter.SetiXMLSTMediaAlbumOrCompany( ( iXMLParameterType )iXmlField, newValue );
                                                    isOK = iXmlTailWriter.Write();
                                                }
                                            }
                                            if ( !isOK ) {
                                                continue;
                                            }
                                        }
                                    }
                                    // Only files whose database update succeeded get item.index
                                    // set to their id; the assignment loop below uses that mark.
                                    if ( dbcupd.UpdateSoundField( Convert.ToString( id ), fieldName, Convert.ToString( newValue ) ) != 0 ) {
                                        item.index = id;
                                    }
                                }
                            }
                                , new ProgressDialogSettings( true, true, false ) );

                            // The mark is set after the dialog returns, whatever the number of
                            // files that actually changed.
                            SetMark( "Value Updated!" );
                            //   assign back
                            for ( int i = 0; i < dataGridResults.SelectedItems.Count; i++ ) {
                                DataRowView drw = dataGridResults.SelectedItems[i] as DataRowView;
                                int id = Convert.ToInt32( drw["id"] );
                                foreach ( var item in obsItems ) {
                                    if ( item.index == id ) {
                                        drw.Row[fieldName] = Convert.ToString( newValue );
                                        break;
                                    }
                                }
                            }
                        }
                        //  tab out mode
                        if ( e != null && Keyboard.IsKeyDown( Key.Tab ) ) {
                            // Rows are scanned downward from the edited row. The first row whose
                            // normalized label is in editableFields is opened, and the loop stops
                            // there; with none, nothing happens.
                            for ( int i = e.Row.GetIndex() + 1; i < dgdDetails.Items.Count; i++ ) {
                                DataRowView drvp = dgdDetails.Items[i] as DataRowView;
                                if ( drvp != null && settings.editableFields.Contains( Convert.ToString( drvp.Row[0] ).ToLower().Replace( " ", "_" ) ) ) {
                                    //  set the cell to edit mode
                                    var columnField = DataGridHelper.GetCell( dgdDetails, DataGridHelper.GetRow( dgdDetails, i ), 0 );
                                    var columnValue = DataGridHelper.GetCell( dgdDetails, DataGridHelper.GetRow( dgdDetails, i ), 1 );
                                    //  allow for text selection
                                    columnField.IsEnabled = false;
                                    columnField.IsEditing = false;
                                    columnValue.IsEditing = true;
                                    //  focus as well
                                    columnValue.Dispatcher.BeginInvoke( new Action( () => {
                                        Keyboard.Focus( ( IInputElement )columnValue.Content );
                                        //  make it auto-complete in the MD mode only
                                        if ( e.Column.DisplayIndex == 1 ) {
                                            var tbField = columnField.Content as TextBlock;
                                            var tbValue = columnValue.Content as TextBox;
                                            if ( tbValue != null ) {
                                                _autoCompleteManager = new AutoCompleteManager( tbValue, true );
                                                DetailsBoxSuggestionProvider dbProvider = new DetailsBoxSuggestionProvider( tbField.Text );
                                                dbProvider.SetPossibleValuesFromDB();
                                                _autoCompleteManager.DataProvider = dbProvider;
                                                _autoCompleteManager.Asynchronous = true;
                                            }
                                        }
                                    } ), System.Windows.Threading.DispatcherPriority.Render );
                                    break;
                                }
                            }
                        }
                    } else {
                        //  restore original
                        if ( e != null ) {
                            // Without UPDATE privilege an event edit is reverted: the selected
                            // details row's value cell is disabled, leaves edit mode and the edit
                            // is cancelled.
                            DataGridRow dgr = DataGridHelper.GetSelectedRow( dgdDetails );
                            DataRowView drvp = null;
                            try {
                                drvp = ( DataRowView )dgr.DataContext;
                            } catch ( Exception ex ) {
                                Utils.LogWrite( LogEventType.Error, ex.Message );
                                e.Cancel = true;
                                return;
                            }
                            var columnValue = DataGridHelper.GetCell( dgdDetails, dgr, 1 );
                            columnValue.IsEnabled = false;
                            columnValue.IsEditing = false;
                            e.Cancel = true;
                            return;
                        }
                        // A direct call without privilege returns here, before the metadata
                        // refresh.
                        return;
                    }
                } else {
                    // Rows without an id are files that are not in the database. Here the
                    // extension is added even when the typed name already ends with it.
                    if ( fieldName.ToLower().Equals( "filename" ) && fileextension.Length > 0 ) {
                        newValue += fileextension;
                    }
                    // Empty or unchanged values are ignored on this path.
                    if ( !newValue.Equals( Convert.ToString( dw.Row[1] ) ) && newValue.Length > 0 ) {
                        if ( fieldName.ToLower().Equals( "filename" ) ) {
                            //  rename the physical file and import it again in case of file tab
                            try {
                                // Renaming needs GetFilesInfo to return exactly one file;
                                // otherwise the edit is refused with a warning.
                                var lst = GetFilesInfo();
                                if ( lst.Count == 1 ) {
                                    string fn = substPath( lst[0].sFolder ) + "\\" + lst[0].sSourceFilename;
                                    if ( System.IO.File.Exists( fn ) ) {
                                        string fn2 = substPath( lst[0].sFolder ) + "\\" + newValue;
                                        // File.Move throws when the target exists or the source is
                                        // locked. The catch below reports it, reverts the cell and
                                        // cancels.
                                        System.IO.File.Move( fn, fn2 );
                                        // In tab state 3 the browser row is removed and rebuilt at
                                        // the same index from the renamed file, so the list shows
                                        // the new name and file data.
                                        if ( TabState == 3 ) {
                                            int index = dgdBrowser.SelectedIndex;
                                            fileDataTable.Rows.RemoveAt( index );
                                            System.IO.FileInfo obfi = new System.IO.FileInfo( fn2 );
                                            insertFileDataTable( obfi, index );
                                            dgdBrowser.Items.Refresh();
                                        } else {
                                            // In tab state 1 the selected tag list entry's Name is
                                            // set to the new full path.
                                            if ( TabState == 1 && lstTaglist.SelectedIndex >= 0 ) {
                                                taglistFiles.Rows[lstTaglist.SelectedIndex]["Name"] = fn2;
                                                lstTaglist.Items.Refresh();
                                            }
                                        }
                                    }
                                } else {
                                    ShowMessage( LogEventType.Warning, "Multiple files are Selected!!", "File Renaming is NOT allowed with this case!!" );
                                    dw.Row[1] = dw.Row[1];
                                    if ( e != null ) {
                                        e.Cancel = true;
                                    }
                                    return;
                                }
                            } catch ( Exception ex ) {
                                ShowMessage( LogEventType.Error, "", "Can't rename file. \n\r" + ex.Message );
                                dw.Row[1] = dw.Row[1];
                                if ( e != null ) {
                                    e.Cancel = true;
                                }
                                return;
                            }
                        } else {
                            // For a description, at least one of BEXT or iXML writing must be
                            // enabled, and every file must be wave or AIFF. Otherwise nothing is
                            // written and the edit is cancelled.
                            if ( fieldName.ToLower().Equals( "description" ) ) {
                                //  the wave file only
                                if ( !settings.IsEditBEXTEnable && !settings.IsEditiXMLEnable ) {
                                    ShowMessage( LogEventType.Error, "", "FYI: iXML and Bext Chunk Writing is Disabled so No Description Writen!" );
                                    dw.Row[1] = dw.Row[1];
                                    if ( e != null ) {
                                        e.Cancel = true;
                                    }
                                    return;
                                }
                                var lst = GetFilesInfo();
                                // One file that is neither AIFF nor wave refuses the edit for all
                                // of them.
                                if ( lst.Find( x => x.isAiffFile() == false && x.isWaveFile() == false ) != null ) {
                                    ShowMessage( LogEventType.Error, "", "Description Writing is Enabled for Wave/Aiff files Only!!" );
                                    dw.Row[1] = dw.Row[1];
                                    if ( e != null ) {
                                        e.Cancel = true;
                                    }
                                    return;
                                }
                                // Each file gets the description in its BEXT chunk and its iXML,
                                // as far as those settings allow. Writer results are not checked
                                // here.
                                foreach ( var item in lst ) {
                                    string fn = substPath( item.sFolder ) + "\\" + item.sSourceFilename;
                                    bool isWave = Utils.isWaveFile( fn );
                                    bool isAiff = Utils.isAiffFile( fn );
                                    if ( ( isWave | isAiff ) && settings.IsEditBEXTEnable && BextTransferWriter.CheckFieldInList( fieldName ) ) {
                                        BextChunk bextChunk = null;
                                        using ( BextTransferWriter bextWriter = new BextTransferWriter() ) {
                                            if ( bextWriter.Open( fn ) ) {
                                                bextChunk = bextWriter.Bext;
                                            }
                                        }
                                        if ( bextChunk != null ) {
                                            bextChunk.Description = newValue;
                                            using ( BextTransferWriter bextWriter = new BextTransferWriter() ) {
                                                if ( bextWriter.Open( fn ) ) {
                                                    bextWriter.Write( bextChunk );
                                                }
                                            }
                                        }
                                    }

                                    if ( settings.IsEditiXMLEnable && ( isWave | isAiff ) ) {
                                        ulong iXmlField = iXMLTailWriter.GetiXMLParameterType( fieldName );
                                        if ( iXmlField != 0 ) {
                                            using ( iXMLTailWriter iXmlTailWriter = new iXMLTailWriter() ) {
                                                if ( iXmlTailWriter.Open( fn ) ) {
                                                    iXmlTailWriter.SetiXMLParameter( ( iXMLParameterType )iXmlField, newValue );
                                                    iXmlTailWriter.SetiXMLSTMediaAlbumOrCompany( ( iXMLParameterType )iXmlField, newValue );
                                                    iXmlTailWriter.Write();
                                                }
                                            }
                                        }
                                    }

                                    // The tag list row for this file is updated even if no writer
                                    // was able to write to it.
                                    updateTagList( fn, newValue );
                                }
                            }
                        }
                    }
                }
            }
            //  update chunks
            windowMetadataViewer.Owner = this;
            windowMetadataViewer.DisplayMetaChunks();
        }

        /// <summary>
        /// Sets the Description of the first tag list row whose Name matches the file name,
        /// ignoring case and surrounding spaces. It accepts the table's changes at once and stops;
        /// with no match, nothing changes.
        /// </summary>
        private void updateTagList(string filename, string description) {
            var filenamekey = filename.Trim().ToUpper();
            foreach ( DataRow dr in taglistFiles.Rows ) {
                var Name = dr["Name"].ToString().Trim().ToUpper();
                if ( ( filenamekey == Name ) ) {
                    dr["Description"] = description;
                    taglistFiles.AcceptChanges();
                    return;
                }
            }
        }
        #endregion

        #region Event handlers

        /// <summary>
        /// Ends a details cell edit. Escape only returns the focus and saves nothing. Otherwise
        /// EditDetails runs if isDetailEditable allows it, and the flag is then set back to true,
        /// so a false value blocks only one commit.
        /// </summary>
        private void dgdDetails_CellEditEnding( object sender, DataGridCellEditEndingEventArgs e ) {
            if ( Keyboard.IsKeyDown( Key.Escape ) ) {
                Application.Current.Dispatcher.BeginInvoke( new System.Action( () => {
                    SnapFocus();
                } ) );
                return;
            }
            if ( isDetailEditable )
                EditDetails( e );

            //  importing while details updated
            isDetailEditable = true;
            // Any open suggestion list from the tab-out step is closed once the edit ends.
            if ( _autoCompleteManager != null ) {
                _autoCompleteManager.Close();
            }
            // Refocusing is queued so it runs after the grid has finished ending the edit.
            Application.Current.Dispatcher.BeginInvoke( new System.Action( () => {
                SnapFocus();
            } ) );
        }
        #endregion

        #region Details editing helpers

        /// <summary>
        /// The suggestion list of the details cell being edited.
        /// </summary>
        public AutoCompleteManager _autoCompleteManager;

        /// <summary>
        /// Checks a details edit before anything is written: the field must be editable, a file
        /// name must be a valid, non-empty name, a rating a number from 0 to 5, and BPM a number.
        /// </summary>
        public bool validateForDetailsUpdate( string fieldName, string newValue ) {
            // A null name counts as empty. The name is normalized the same way as in EditDetails,
            // so "Track Title" is checked as "track_title".
            string field = ( fieldName ?? "" ).ToLower().Replace( " ", "_" );
            // A field not in editableFields is refused before any value check.
            if ( !settings.editableFields.Contains( field ) ) {
                SetMark( "'" + fieldName + "' can NOT be edited!" );
                return false;
            }
            newValue = newValue ?? "";
            switch ( field ) {
                case "filename":
                    // A name that is blank or contains any character Windows forbids in file
                    // names, such as ':' or '?', is refused.
                    if ( newValue.Trim().Length == 0 || newValue.IndexOfAny( System.IO.Path.GetInvalidFileNameChars() ) >= 0 ) {
                        System.Media.SystemSounds.Beep.Play();
                        SetMark( "Invalid File Name!" );
                        return false;
                    }
                    break;
                case "rating":
                    decimal rating;
                    // An empty rating passes. Otherwise it must parse with the invariant culture,
                    // with '.' as the decimal point, and lie from 0 to 5; "4.5" passes, while "6"
                    // and "-1" are refused.
                    if ( newValue.Length > 0 && ( !decimal.TryParse( newValue, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out rating ) || rating < 0 || rating > 5 ) ) {
                        System.Media.SystemSounds.Beep.Play();
                        SetMark( "Rating must be a number from 0 to 5!" );
                        return false;
                    }
                    break;
                case "bpm":
                    double bpm;
                    // An empty BPM passes. Otherwise it must parse as a number of at least 0;
                    // there is no upper limit.
                    if ( newValue.Length > 0 && ( !double.TryParse( newValue, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out bpm ) || bpm < 0 ) ) {
                        System.Media.SystemSounds.Beep.Play();
                        SetMark( "BPM must be a number!" );
                        return false;
                    }
                    break;
            }
            return true;
        }

        /// <summary>
        /// True when the file of every row exists (web files count as present). Otherwise the
        /// missing files are listed and false is returned.
        /// </summary>
        public bool checkDoAllSelectedExist( List<SelectedRow> rows ) {
            // Paths of missing files are collected in the order of the rows.
            List<string> missing = new List<string>();
            foreach ( SelectedRow row in rows ) {
                // Null rows are skipped, and web paths starting with "http" count as present
                // without a disk check.
                if ( row == null )
                    continue;
                string path = row.sFullPath;
                if ( path.StartsWith( "http" ) )
                    continue;
                if ( !System.IO.File.Exists( path ) )
                    missing.Add( path );
            }
            // An empty list, or one with only null or web rows, returns true with no message.
            if ( missing.Count == 0 )
                return true;
            System.Media.SystemSounds.Beep.Play();
            // At most the first 10 missing paths are listed; with more, a line with the total
            // follows. For example, 12 missing files give 10 paths and "... (12 files)".
            ShowMessage( LogEventType.Warning, "\r\nFile(s) Missing!", string.Join( "\r\n", missing.Take( 10 ) ) + ( missing.Count > 10 ? "\r\n... (" + missing.Count + " files)" : "" ), null );
            return false;
        }

        /// <summary>
        /// Rows of fields that can not be edited are dimmed.
        /// </summary>
        private void dgdDetails_LoadingRow( object sender, DataGridRowEventArgs e ) {
            // Rows whose item is not a DataRowView keep their opacity.
            DataRowView drv = e.Row.Item as DataRowView;
            if ( drv == null )
                return;
            string field = Convert.ToString( drv.Row["Field"] ).ToLower().Replace( " ", "_" );
            // A row shows at full opacity only when the app is not in lite mode and its normalized
            // field is in editableFields; every other row is drawn at 0.6.
            e.Row.Opacity = ( !IsLite && settings.editableFields.Contains( field ) ) ? 1.0 : 0.6;
        }

        /// <summary>
        /// F2 edits the value of the selected field; Escape gives the focus back.
        /// </summary>
        private void dgdDetails_KeyUp( object sender, KeyEventArgs e ) {
            // F2 makes the value column of the selected row the current cell and starts editing
            // it; nothing happens without a selection.
            if ( e.Key == Key.F2 && dgdDetails.SelectedIndex >= 0 ) {
                dgdDetails.CurrentCell = new DataGridCellInfo( dgdDetails.SelectedItem, dgdDetails.Columns[1] );
                dgdDetails.BeginEdit();
                e.Handled = true;
            } else if ( e.Key == Key.Escape ) {
                // Escape returns the focus and marks the key as handled.
                SnapFocus();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Binds the commands of the details context menu (copy, remove, search, create group).
        /// </summary>
        private void BindCommandsToWindow( WindowMain window ) {
            // Each of the four commands is bound with its execute handler and its can-execute
            // check from DetailsGridContextMenuCommands, on the window passed in.
            window.CommandBindings.Add( new CommandBinding( DetailsGridContextMenuCommands.CopyValue, DetailsGridContextMenuCommands.CopyValue_Executed, DetailsGridContextMenuCommands.CopyValue_CanExecute ) );
            window.CommandBindings.Add( new CommandBinding( DetailsGridContextMenuCommands.RemoveEntitiesWith, DetailsGridContextMenuCommands.RemoveEntitiesWith_Executed, DetailsGridContextMenuCommands.RemoveEntitiesWith_CanExecute ) );
            window.CommandBindings.Add( new CommandBinding( DetailsGridContextMenuCommands.SearchEntitiesWith, DetailsGridContextMenuCommands.SearchEntitiesWith_Executed, DetailsGridContextMenuCommands.SearchEntitiesWith_CanExecute ) );
            window.CommandBindings.Add( new CommandBinding( DetailsGridContextMenuCommands.CreateGroupWith, DetailsGridContextMenuCommands.CreateGroupWith_Executed, DetailsGridContextMenuCommands.CreateGroupWith_CanExecute ) );
        }

        #endregion Details editing helpers

    }
}
