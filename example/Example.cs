// The SDK on the sample bench: run it on a copy of stubs/ports, as the README shows.
using System;
using System.Windows.Forms;
using RALVENIX;

class Example
{
    [STAThread]
    static void Main()
    {
        Session session = new Session();
        foreach (PortLocation port in session.EnumPorts(false))
        {
            Console.WriteLine("Port {0}: {1}", port.Location, port.Type == 1 ? port.Description : "no ECU");
        }

        Connection connection;
        string software_id;
        object idle_speed;
        session.Connect("PORT1", out connection);
        connection.GetECUSoftwareID(out software_id);
        connection.Read("IdleSpeed", 0, 0, 0, out idle_speed);
        Console.WriteLine("PORT1 holds {0}, IdleSpeed {1}", software_id, idle_speed);

        // Load the ECU's calibration, change a value, and program it onto the empty port.
        Calibration calibration;
        new CalibrationSession().LoadOnline("PORT1", new LoadCalibrationStatus(null), out calibration);
        calibration.Write("IdleSpeed", 0, 900);
        System.IO.Stream image;
        calibration.Retrieve(out image, default(Calibration.EType));

        ProgramStatusGui gui = new ProgramStatusGui();
        Programmer programmer;
        session.Program("PORT2", out programmer);
        programmer.Advise(gui);
        gui.Shown += (sender, e) => programmer.Start(image, 0);
        Console.WriteLine("Programming PORT2: {0}", gui.ShowDialog());
        programmer.Close();

        session.Connect("PORT2", out connection);
        connection.Read("IdleSpeed", 0, 0, 0, out idle_speed);
        Console.WriteLine("PORT2 IdleSpeed {0}", idle_speed);
        session.Close();
    }
}
