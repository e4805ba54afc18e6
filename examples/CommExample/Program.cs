using System;
using System.Collections.Generic;
using System.Linq;
using Pelrebex.Comm;

// Usage: CommExample com|ftdi. Prints the adapter status and every received payload; each line of
// standard input, bytes as decimal numbers (e.g. "128 0 0"), is sent; the end of input closes the
// port.
Comm_port comm = args.FirstOrDefault() == "ftdi" ? new Comm_port_FTDI() : new Comm_port_COM();
comm.Adapter_status_changed += (sender, e) => Console.WriteLine("status: " + comm.Adapter_status);
comm.Receive_data += data => Console.WriteLine("received: " + string.Join(" ", data));

comm.Open();
string line;
while ((line = Console.ReadLine()) != null)
{
    List<byte> data = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(byte.Parse).ToList();
    comm.Send_data(data);
    Console.WriteLine("sent: " + string.Join(" ", data));
}
comm.Close();
