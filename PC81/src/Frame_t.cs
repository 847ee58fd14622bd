/*
 * Groups the parts of one command frame as public fields, with the payload held in its own byte
 * array.
 */
using System;
using System.Windows.Forms;

namespace PC81
{
    public struct Frame_t
    {
        public Byte sof;
        public UInt16 lenghtDataCommand;
        public Byte command;
        public UInt16 address;
        public Byte[] dataCommand;
        public Byte crc;
    }
}
