/*
 * Counts button presses per user in memory and merges them into a shared text file that holds one
 * '@'-separated line per user: the user name followed by nine counters in a fixed order.
 * SaveAnalyticsInfo reads every line and adds the in-memory counts to the line of the matching
 * user. It copies the other users' lines unchanged, adds a new line when the user is absent, then
 * rewrites the file. After a merge it zeroes the counters of the process-wide instance held in
 * Globals, so the same presses are not added again on the next save. Any failure, including an
 * unreachable file location, is only written to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace LittleHelper.Scripts
{
        // Class responsible for Analytics
        internal class JVAnalytics
        {
            public JVAnalytics() { }

            /// <summary>
            /// Holds the single shared instance that ResetCount always operates on, whatever
            /// instance it is called through.
            /// </summary>
            public static class Globals
            {
                public static AnalyticsInfo Global_AnalyticsInfo { get; set; }
            }

            public class AnalyticsInfo
            {
                /// <summary>
                /// The key for the user's line in the file; it is compared with ordinal,
                /// case-sensitive string equality.
                /// </summary>
                public string UserUserName;
                /// <summary>
                /// Each counter maps to a fixed position in the saved line, from position 1 for
                /// folders to position 9 for the timesheet.
                /// </summary>
                public int Folder_BTN_Count;
                public int Clipboard_BTN_Count;
                public int JobInfo_BTN_Count;
                public int Email_BTN_Count;
                public int Drawing_BTN_Count;
                public int Phone_BTN_Count;
                public int Appointment_BTN_Count;
                public int Availability_BTN_Count;
                public int UsingTimeSheet_BTN_Count;

                /// <summary>
                /// Returns a new, zeroed object for the current Windows user; it neither changes
                /// the receiver nor assigns Globals, so the caller has to store the result itself.
                /// </summary>
                public AnalyticsInfo StartUp()
                {
                    return new AnalyticsInfo
                    {
                        UserUserName = Environment.UserName,
                        Folder_BTN_Count = 0,
                        Clipboard_BTN_Count = 0,
                        JobInfo_BTN_Count = 0,
                        Email_BTN_Count = 0,
                        Drawing_BTN_Count = 0,
                        Phone_BTN_Count = 0,
                        Appointment_BTN_Count = 0,
                        Availability_BTN_Count = 0,
                        UsingTimeSheet_BTN_Count = 0
                    };
                }

                /// <summary>
                /// Ignores the instance it is called on and zeroes Globals.Global_AnalyticsInfo, so
                /// that property must be set first; otherwise the call throws, and inside
                /// SaveAnalyticsInfo that exception lands in the outer catch.
                /// </summary>
                public void ResetCount()
                {
                    Globals.Global_AnalyticsInfo.Folder_BTN_Count = 0;
                    Globals.Global_AnalyticsInfo.Clipboard_BTN_Count = 0;
                    Globals.Global_AnalyticsInfo.JobInfo_BTN_Count = 0;
                    Globals.Global_AnalyticsInfo.Email_BTN_Count = 0;
                    Globals.Global_AnalyticsInfo.Drawing_BTN_Count = 0;
                    Globals.Global_AnalyticsInfo.Phone_BTN_Count = 0;
                    Globals.Global_AnalyticsInfo.Appointment_BTN_Count = 0;
                    Globals.Global_AnalyticsInfo.Availability_BTN_Count = 0;
                    Globals.Global_AnalyticsInfo.UsingTimeSheet_BTN_Count = 0;
                }

            public void SaveAnalyticsInfo(AnalyticsInfo analyticsInfo)
            {
                try
                {
                    // Define the file path
                    string filePath = @"\\fileserver.example\shared\document\Little Helper\Analytics.txt";

                    // List to hold lines for the file
                    List<string> linesToWrite = new List<string>();

                    // Read existing data
                    if (File.Exists(filePath))
                    {
                        // Decides whether a new line has to be appended once all existing lines
                        // have been copied.
                        bool userFound = false;
                        foreach (var line in File.ReadLines(filePath))
                        {
                            // Field 0 is the user name and fields 1 to 9 are the counters, in the
                            // same order as the format strings below.
                            var parts = line.Split('@');
                            if (parts.Length > 0 && parts[0] == analyticsInfo.UserUserName)
                            {
                                // Attempt to parse the existing values
                                try
                                {
                                    // A line in the older format has only eight counters, so
                                    // reading parts[9] throws and control passes to the catch
                                    // branch below.
                                    int existingFolderCount = int.Parse(parts[1]);
                                    int existingClipboardCount = int.Parse(parts[2]);
                                    int existingJobInfoCount = int.Parse(parts[3]);
                                    int existingEmailCount = int.Parse(parts[4]);
                                    int existingDrawingCount = int.Parse(parts[5]);
                                    int existingPhoneCount = int.Parse(parts[6]);
                                    int existingAppointmentCount = int.Parse(parts[7]);
                                    int existingAvailabilityCount = int.Parse(parts[8]);
                                    int existingUsingTimeSheetCount = int.Parse(parts[9]);

                                    // Accumulate the values
                                    existingFolderCount += analyticsInfo.Folder_BTN_Count;
                                    existingClipboardCount += analyticsInfo.Clipboard_BTN_Count;
                                    existingJobInfoCount += analyticsInfo.JobInfo_BTN_Count;
                                    existingEmailCount += analyticsInfo.Email_BTN_Count;
                                    existingDrawingCount += analyticsInfo.Drawing_BTN_Count;
                                    existingPhoneCount += analyticsInfo.Phone_BTN_Count;
                                    existingAppointmentCount += analyticsInfo.Appointment_BTN_Count;
                                    existingAvailabilityCount += analyticsInfo.Availability_BTN_Count;
                                    existingUsingTimeSheetCount += analyticsInfo.UsingTimeSheet_BTN_Count;

                                    // Format the updated line
                                    var updatedLine = $"{analyticsInfo.UserUserName}@{existingFolderCount}@{existingClipboardCount}@{existingJobInfoCount}@{existingEmailCount}@{existingDrawingCount}@{existingPhoneCount}@{existingAppointmentCount}@{existingAvailabilityCount}@{existingUsingTimeSheetCount}";
                                    linesToWrite.Add(updatedLine);
                                    userFound = true;
                                        //Call the method to reset the count
                                        Globals.Global_AnalyticsInfo.ResetCount();
                                    }
                                    catch (Exception)
                                {
                                    // Backwards compatibility with the older line formart
                                    int existingFolderCount = int.Parse(parts[1]);
                                    int existingClipboardCount = int.Parse(parts[2]);
                                    int existingJobInfoCount = int.Parse(parts[3]);
                                    int existingEmailCount = int.Parse(parts[4]);
                                    int existingDrawingCount = int.Parse(parts[5]);
                                    int existingPhoneCount = int.Parse(parts[6]);
                                    int existingAppointmentCount = int.Parse(parts[7]);
                                    int existingAvailabilityCount = int.Parse(parts[8]);

                                    // Accumulate the values
                                    existingFolderCount += analyticsInfo.Folder_BTN_Count;
                                    existingClipboardCount += analyticsInfo.Clipboard_BTN_Count;
                                    existingJobInfoCount += analyticsInfo.JobInfo_BTN_Count;
                                    existingEmailCount += analyticsInfo.Email_BTN_Count;
                                    existingDrawingCount += analyticsInfo.Drawing_BTN_Count;
                                    existingPhoneCount += analyticsInfo.Phone_BTN_Count;
                                    existingAppointmentCount += analyticsInfo.Appointment_BTN_Count;
                                    existingAvailabilityCount += analyticsInfo.Availability_BTN_Count;

                                    // Format the updated line
                                    var updatedLine = $"{analyticsInfo.UserUserName}@{existingFolderCount}@{existingClipboardCount}@{existingJobInfoCount}@{existingEmailCount}@{existingDrawingCount}@{existingPhoneCount}@{existingAppointmentCount}@{existingAvailabilityCount}@0";
                                    linesToWrite.Add(updatedLine);
                                    userFound = true;
                                        //Call the method to reset the count
                                        Globals.Global_AnalyticsInfo.ResetCount();

                                    }
                        }
                            else
                            {
                                // Other users' lines are kept exactly as read.
                                linesToWrite.Add(line);
                            }
                        }

                        // If user not found, add a new entry
                        if (!userFound)
                        {
                            // The in-memory counts become the first totals for a user who has no
                            // line yet.
                            var newLine = $"{analyticsInfo.UserUserName}@{analyticsInfo.Folder_BTN_Count}@{analyticsInfo.Clipboard_BTN_Count}@{analyticsInfo.JobInfo_BTN_Count}@{analyticsInfo.Email_BTN_Count}@{analyticsInfo.Drawing_BTN_Count}@{analyticsInfo.Phone_BTN_Count}@{analyticsInfo.Appointment_BTN_Count}@{analyticsInfo.Availability_BTN_Count}@{analyticsInfo.UsingTimeSheet_BTN_Count}";
                            linesToWrite.Add(newLine);
                        }

                        // Write all lines back to the file
                        File.WriteAllLines(filePath, linesToWrite);
                    }
                    else
                    {
                        // File doesn't exist; create it and write the single record
                        var newLine = $"{analyticsInfo.UserUserName}@{analyticsInfo.Folder_BTN_Count}@{analyticsInfo.Clipboard_BTN_Count}@{analyticsInfo.JobInfo_BTN_Count}@{analyticsInfo.Email_BTN_Count}@{analyticsInfo.Drawing_BTN_Count}@{analyticsInfo.Phone_BTN_Count}@{analyticsInfo.Appointment_BTN_Count}@{analyticsInfo.Availability_BTN_Count}@{analyticsInfo.UsingTimeSheet_BTN_Count}";
                        // No file exists yet, so the single record written here is the whole file.
                        File.WriteAllText(filePath, newLine);
                    }
                }
                catch (Exception exc)
                {
                    // Because the file is only written after every line has been processed, an
                    // error before that point leaves the file as it was.
                    Console.WriteLine("Error saving analytics information: " + exc.Message);
                }
            }

            }
        }
}
