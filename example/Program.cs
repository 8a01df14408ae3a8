/*
 * Builds an Authentication ps3Login request with a string, a blob and a one-byte field, serializes
 * it and prints the bytes as hex. It then decodes those bytes into a new TdfStruct, prints the
 * decoded header values, and reports whether serializing that struct again gives identical bytes.
 */
using Skate_3_RPCS3_MITM_Proxy.Blaze.Components;
using Skate_3_RPCS3_MITM_Proxy.Blaze.Tdf;
using System;
using System.Linq;

namespace Example
{
    class Program
    {
        // Makes a ps3Login request, prints its bytes, then decodes them (each tag is shown in a message box).
        [STAThread]
        static void Main()
        {
            TdfStruct request = new TdfStruct();
            request.component = (ushort)BlazeComponent.Authentication;
            request.command = (ushort)AuthenticationMessageType.ps3Login;
            request.messageType = (byte)MessageType.Request;
            request.messageId = 1;
            request.Add("MAIL", TdfType.String, "player@example.com");
            request.Add("PNID", TdfType.Blob, new byte[] { 0x12, 0x34, 0x56, 0x78 });
            // The enum value is cast to byte so that the boxed value matches the UInt8 type beside
            // it, because TdfField.Serialize unboxes UInt8 as byte.
            request.Add("TTYP", TdfType.UInt8, (byte)TokenType.AUTHTOKEN);
            byte[] bytes = request.Serialize();
            Console.WriteLine("Request bytes: " + BitConverter.ToString(bytes));

            TdfStruct decoded = new TdfStruct(bytes);
            Console.WriteLine("Component: " + (BlazeComponent)decoded.component);
            Console.WriteLine("Command: " + (AuthenticationMessageType)decoded.command);
            Console.WriteLine("Message type: " + (MessageType)decoded.messageType);
            Console.WriteLine("Message id: " + decoded.messageId);
            // SequenceEqual compares the arrays byte by byte, so any difference in length, order
            // or value prints False.
            Console.WriteLine("Writes back the same bytes: " + decoded.Serialize().SequenceEqual(bytes));
        }
    }
}
