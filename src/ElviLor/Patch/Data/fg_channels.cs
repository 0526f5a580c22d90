/*
 * Serializable data shapes for a channel list: each channel pairs an ID with a name and prints as
 * "ID - name", and a separate type carries a single error message.
 */
using System;

namespace ElviLor.Patch.Data
{
    [Serializable]
    public class fg_channel
    {
        public string channelID;
        public string channelName;

        public override string ToString()
        {
            return $"{channelID} - {channelName}";
        }
    }

    [Serializable]
    public class fg_channels
    {
        public fg_channel[] channels;
    }

    public class fg_error
    {
        public string error;
    }
}
