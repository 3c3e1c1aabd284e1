/*
 * Drives a checkout scale by model number: models 1, 2, 5, 6 and 7 use a SerialPort that this
 * class opens itself, model 3 uses BalUrano.dll functions, and model 4 does nothing. A reading
 * takes two calls. Pede opens the port through Inicializa, sends the model's request and sleeps so
 * the reply can arrive. Recebe then reads what is buffered, turns it into a weight string and
 * closes the port. Because each receive closes the port and clears _Status, the next Pede reopens
 * it with a new SerialPort.
 */
namespace PDV.Balanca
{
    using System;
    using System.Runtime.InteropServices;
    using System.Collections.Generic;
    using System.Threading;
    using System.IO.Ports;

    public class BalancaCheckout
    {
        /// <summary>
        /// Selects the protocol in Inicializa, FechaBalanca, Pede and Recebe: 1, 2, 5, 6 and 7 use
        /// the serial port, 3 uses the DLL, and 4 uses neither.
        /// </summary>
        public int ModeloBalanca { get; set; } = 1;
        /// <summary>
        /// Compared with "Urano", "Urano6" and "UranoPop" only on the model 3 path, where it picks
        /// the DLL model code and decides how the DLL's answer is reshaped.
        /// </summary>
        public string MarcaBalanca { get; set; } = "Toledo";
        /// <summary>
        /// An empty name makes OpenPorta leave the SerialPort unopened and makes Pede send nothing
        /// for models 1, 5, 6 and 7; RecebeModelo1, 5 and 6 then return an empty string.
        /// </summary>
        public string PortaBalanca { get; set; } = "";
        public int BaudRateBalanca { get; set; } = 9600;

        //	Parity		->  One of the  System.IO.Ports.Parity   values. The default is None.
        public Parity ParityBalanca { get; set; } = Parity.None;

        //	Handshake	->  One of the  System.IO.Ports.Handshake	 values. The default is  None.
        public Handshake HandShakeBalanca { get; set; } = Handshake.None;

        //	DataBits	->  The data bits value. The default value is 8.
        public int DataBitsBalanca { get; set; } = 8;

        //	StopBits	->  One of the  System.IO.Ports.StopBits   values. The default is  StopBits.One.
        public StopBits StopBitsBalanca { get; set; } = StopBits.One;

        //	ReadTimeout	->  The number of milliseconds before a  System.TimeoutException	 is thrown.
        public int TimeOutBalanca { get; set; } = 500;

        /// <summary>
        /// Weight text from the last frame parsed by RecebeModelo2; it is cleared at the start of
        /// each model 2 read, and the other models do not touch it.
        /// </summary>
        public string peso = "0.00";
        /// <summary>
        /// Tare taken from the characters at offsets 9 to 14 after a model 2 frame marker; Recebe
        /// never returns it, so callers read this field.
        /// </summary>
        public string tara = "0.00";

        #region "Variáveis"

        /// <summary>
        /// OpenPorta replaces it with a new instance each time, and it stays null until Inicializa
        /// first runs for a serial model.
        /// </summary>
        public SerialPort _serialPort;


        /// <summary>
        /// Set once Inicializa has opened the serial port, so later Inicializa calls return early;
        /// FechaBalanca and RecebeModelo7 set it back to false.
        /// </summary>
        public bool _Status = false;


        #endregion "Variáveis"

        #region "Declarações da DLL"

        /// <summary>
        /// The BalUrano.dll entry points are called only for model 3, from Inicializa, FechaBalanca
        /// and RecebeModelo3, and their int results are never read.
        /// </summary>
        [DllImport("BalUrano.dll", EntryPoint = "_AbrePortaSerial", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern int _AbrePortaSerial([MarshalAs(UnmanagedType.LPStr)] string porta);
        [DllImport("BalUrano.dll", EntryPoint = "_FechaPortaSerial", CallingConvention = CallingConvention.StdCall)]
        public static extern int _FechaPortaSerial();
        [DllImport("BalUrano.dll", EntryPoint = "_AlteraModeloBalanca", CallingConvention = CallingConvention.StdCall)]
        public static extern int _AlteraModeloBalanca(int modelo);
        [DllImport("BalUrano.dll", EntryPoint = "_AlteraModoOperacao", CallingConvention = CallingConvention.StdCall)]
        public static extern int _AlteraModoOperacao(int modo);
        /// <summary>
        /// Returns the scale's reply as a string that RecebeModelo3 reshapes according to
        /// MarcaBalanca.
        /// </summary>
        [DllImport("BalUrano.dll", EntryPoint = "_LePeso", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.StdCall)]
        public static extern string _LePeso();

        #endregion "Declarações da DLL"

        /// <summary>
        /// For serial models it opens the port once and records that in _Status; for model 3 it
        /// resets and reconfigures the DLL connection on every call; model 4 and other numbers do
        /// nothing.
        /// </summary>
        public void Inicializa()
        {
            if (ModeloBalanca == 1 || ModeloBalanca == 2 || ModeloBalanca == 5 || ModeloBalanca == 6 || ModeloBalanca == 7)
            {
                // Modelo 7 também usa Serial Port
                if (_Status)
                {
                    // The port was opened by an earlier call and not closed since, so the existing
                    // SerialPort is reused.
                    return;
                }
                else
                {
                    OpenPorta(PortaBalanca);
                    // Reached only if OpenPorta did not throw, because an open failure is rethrown
                    // and leaves _Status false so the next call tries again; with an empty
                    // PortaBalanca this still becomes true although no port was opened.
                    _Status = true;
                }
            }
            else if (ModeloBalanca == 3)
            {
                // Closes any DLL connection first, so the model code and mode set below apply to a
                // fresh open.
                _FechaPortaSerial();

                // The brand picks the DLL model code: "Urano" gives 2, "Urano6" gives 1, and any
                // other brand gives 3.
                if (MarcaBalanca == "Urano")
                    _AlteraModeloBalanca(2);
                else if (MarcaBalanca == "Urano6")
                    _AlteraModeloBalanca(1);
                else
                    _AlteraModeloBalanca(3);

                _AlteraModoOperacao(0);
                _AbrePortaSerial(PortaBalanca);
                Console.WriteLine($"[BalancaCheckout] Porta Serial aberta: {PortaBalanca}");
            }
        }

        /// <summary>
        /// Closes whatever Inicializa opened for the current ModeloBalanca; for serial models it
        /// acts only while _Status is true, so repeated calls do nothing, while model 3 always
        /// calls the DLL close.
        /// </summary>
        public void FechaBalanca()
        {
            if (ModeloBalanca == 1 || ModeloBalanca == 2 || ModeloBalanca == 5 || ModeloBalanca == 6 || ModeloBalanca == 7)
            {
                // Modelo 7 também usa Serial Port
                if (_Status)
                {
                    ClosePorta();
                    _Status = false;
                }
            }
            else if (ModeloBalanca == 3)
            {
                _FechaPortaSerial();
            }
        }

        /// <summary>
        /// Sends the request for modelo, or for ModeloBalanca when modelo is -1, then sleeps so the
        /// reply is already in the input buffer when Recebe reads it. Inicializa follows
        /// ModeloBalanca, not the argument. A failed write closes the port and rethrows.
        /// </summary>
        public void Pede(int modelo = -1)
        {
            int modeloUsar = modelo == -1 ? ModeloBalanca : modelo;
            Inicializa();

            if (modeloUsar == 1)
            {
                System.Threading.Thread.Sleep(10);
                if (!string.IsNullOrEmpty(PortaBalanca))
                {
                    try
                    {
                        // The model 1 request is the single control character 5 (ENQ), written as
                        // a one-character string.
                        _serialPort.Write(Convert.ToString((char)5));
                        // The reply accumulates during this wait, and RecebeModelo1 reads only
                        // what has arrived by then, without waiting any longer.
                        System.Threading.Thread.Sleep(TimeOutBalanca);
                    }
                    catch
                    {
                        // Closing before rethrowing clears _Status, so the next Pede reopens the
                        // port with a new SerialPort.
                        this.FechaBalanca();
                        throw;
                    }
                }
            }
            else if (modeloUsar == 2)
            {
                // Unlike models 1, 5, 6 and 7, model 2 writes without checking PortaBalanca and
                // waits a fixed 250 ms instead of TimeOutBalanca.
                System.Threading.Thread.Sleep(10);
                try
                {
                    _serialPort.Write(Convert.ToString((char)5));
                    System.Threading.Thread.Sleep(250);
                }
                catch
                {
                    this.FechaBalanca();
                    throw;
                }
            }
            else if (modeloUsar == 3 || modeloUsar == 4)
            {
                // Modelos 3 e 4 não enviam solicitação de peso
            }
            else if (modeloUsar == 5)
            {
                // Magna
                System.Threading.Thread.Sleep(10);
                if (!string.IsNullOrEmpty(PortaBalanca))
                {
                    try
                    {
                        // Model 5 asks for the weight with the letter P.
                        _serialPort.Write("P");
                        System.Threading.Thread.Sleep(TimeOutBalanca);
                    }
                    catch
                    {
                        this.FechaBalanca();
                        throw;
                    }
                }
            }
            else if (modeloUsar == 6)
            {
                // Filizola CI-30
                System.Threading.Thread.Sleep(10);
                if (!string.IsNullOrEmpty(PortaBalanca))
                {
                    try
                    {
                        // Model 6 sends ENQ followed by R, as two separate writes.
                        _serialPort.Write(Convert.ToString((char)5));
                        _serialPort.Write("R");
                        System.Threading.Thread.Sleep(TimeOutBalanca);
                    }
                    catch
                    {
                        this.FechaBalanca();
                        throw;
                    }
                }
            }
            else if (modeloUsar == 7)
            {
                // Urano Direta
                System.Threading.Thread.Sleep(10);
                if (!string.IsNullOrEmpty(PortaBalanca))
                {
                    try
                    {
                        // RTS is raised before the ENQ byte, which is written as raw bytes rather
                        // than as a string.
                        _serialPort.RtsEnable = true;
                        _serialPort.Write(new byte[] { 0x5 }, 0, 1);
                        System.Threading.Thread.Sleep(TimeOutBalanca);
                    }
                    catch
                    {
                        this.FechaBalanca();
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// Must follow Pede for models 1, 2, 5 and 6, because their readers only take bytes already
        /// buffered; model 3 opens the DLL port itself and model 7 sends its own request. Each
        /// reader closes the port, and model 4 or an unknown number returns an empty string.
        /// </summary>
        public string Recebe(int modelo = -1)
        {
            int modeloUsar = modelo == -1 ? ModeloBalanca : modelo;
            string retorno = "";

            if (modeloUsar == 1)
            {
                retorno = this.RecebeModelo1();
            }
            else if (modeloUsar == 2)
            {
                retorno = this.RecebeModelo2();
            }
            else if (modeloUsar == 3)
            {
                retorno = this.RecebeModelo3();
            }
            else if (modeloUsar == 4)
            {
                retorno = this.RecebeModelo4();
            }
            else if (modeloUsar == 5)
            {
                retorno = this.RecebeModelo5();
            }
            else if (modeloUsar == 6)
            {
                retorno = this.RecebeModelo6();
            }
            else if (modeloUsar == 7)
            {
                retorno = this.RecebeModelo7();
            }

            return retorno;
        }

        #region "RecebeModelo"

        /// <summary>
        /// Keeps only the ASCII digit bytes and places the decimal point according to how many
        /// digits arrived; counts of 0 to 4, 9, or more than 14 give an empty result, as does a
        /// zero reading.
        /// </summary>
        private string RecebeModelo1()
        {
            string retorno = "";
            string pesoMontado = "";

            if (!string.IsNullOrEmpty(PortaBalanca))
            {
                //Buffer de bytes a ser lido
                byte[] readBuffer = new byte[_serialPort.BytesToRead];
                // Reads exactly the bytes already buffered; if nothing arrived the array is empty
                // and so is the result.
                _serialPort.Read(readBuffer, 0, readBuffer.Length);

                //Trata leitura da balança
                foreach (byte b in readBuffer)
                {
                    // Signs, letters and control bytes are dropped, so digits from different
                    // fields of the reply run together.
                    if (b >= 0x30 && b <= 0x39)
                    { // se o byte corresponde a um numero ascii
                        char
                        c = Convert.ToChar(b);
                        pesoMontado = pesoMontado + Convert.ToString(c);
                    }
                }
                Console.WriteLine($"[BalancaCheckout] Modelo 1 - Recebido: {pesoMontado}");

                // Se maior que 4 e menor que 7
                if (pesoMontado.Length > 4 && pesoMontado.Length < 7)
                {
                    // Five or six digits get three decimals: "12345" becomes "12.345" and "012345"
                    // becomes "012.345".
                    retorno = pesoMontado.Insert(pesoMontado.Length - 3, ".");
                }
                else if (pesoMontado.Length == 7)
                {
                    // Seven digits get five decimals: "0123456" becomes "01.23456".
                    retorno = pesoMontado.Insert(pesoMontado.Length - 5, ".");
                }
                else if (pesoMontado.Length == 8)
                {
                    // Eight digits keep the first five, with the point after two: "01234567"
                    // becomes "01.234".
                    retorno = pesoMontado.Substring(0, 5).Insert(2, ".");
                }
                else if (pesoMontado.Length == 10)
                {
                    // Ten digits keep the first five, with the point after one: "0123456789"
                    // becomes "0.1234".
                    retorno = pesoMontado.Substring(0, 5).Insert(1, ".");
                }
                else if (pesoMontado.Length == 11 || pesoMontado.Length == 12 || pesoMontado.Length == 13 || pesoMontado.Length == 14)
                {
                    // Eleven to fourteen digits are cut like eight: the first five are kept, with
                    // the point after two.
                    retorno = pesoMontado.Substring(0, 5).Insert(2, ".");
                }
            }
            // These are the zero spellings the branches above can produce, and they become an
            // empty string, so the caller sees no weight rather than zero.
            if (retorno == "00.000" || retorno == "0.000" || retorno == "0.0000")
            {
                retorno = "";
            }

            // Closes the port and clears _Status, so the next Pede reopens it.
            FechaBalanca();
            return retorno;
        }

        /// <summary>
        /// Any byte equal to 0x70 or 0x71 starts a frame: six weight characters at offsets 2 to 7
        /// and six tare characters at offsets 9 to 14 after it. Each marker overwrites peso and
        /// tara, so the last complete frame wins. The weight gets two decimals.
        /// </summary>
        private string RecebeModelo2()
        {
            string retorno = string.Empty;
            string retornoTotal = string.Empty;
            int cont = 0;
            peso = "";
            tara = "";

            ///	Buffer de bytes a ser lido
            byte[] readBuffer = new byte[_serialPort.BytesToRead];
            _serialPort.Read(readBuffer, 0, readBuffer.Length);

            //	Trata leitura da balança
            foreach (byte b in readBuffer)
            {
                retornoTotal += Convert.ToString(Convert.ToChar(b));

                // A frame cut off near the end of the buffer throws an index error, which is
                // swallowed here, so the values of an earlier frame in this buffer stay.
                try
                {
                    if (b == 0x70) // Balança - 2 tipo STX 0x70
                    {
                        // The bytes become characters without any digit check, so whatever sits at
                        // those offsets becomes the weight.
                        peso = Convert.ToString(Convert.ToChar(readBuffer[cont + 2])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 3])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 4])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 5])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 6])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 7]));
                        tara = Convert.ToString(Convert.ToChar(readBuffer[cont + 9])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 10])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 11])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 12])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 13])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 14]));
                    }

                    if (b == 0x71) // Balança - 2 tipo CNTRL-Q 0x71
                    {
                        peso = Convert.ToString(Convert.ToChar(readBuffer[cont + 2])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 3])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 4])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 5])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 6])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 7]));
                        tara = Convert.ToString(Convert.ToChar(readBuffer[cont + 9])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 10])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 11])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 12])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 13])) + Convert.ToString(Convert.ToChar(readBuffer[cont + 14]));
                    }
                }
                catch
                {
                }

                // cont follows the position of b in readBuffer, so the offsets above are counted
                // from the marker.
                cont++;
            }

            // peso is cleared at the start of each call, so no frame in the buffer returns an
            // empty string. Two decimals are placed here; "001234" becomes "0012.34".
            if (peso.Length > 2)
            {
                retorno = peso.Insert(peso.Length - 2, ".");
            }
            else
            {
                retorno = peso;
            }
            // Only these exact strings become "0.000"; a six-digit zero weight such as "000000"
            // gives "0000.00" and is returned unchanged.
            if (retorno == "00.000" || retorno == "0.000" || retorno == "0.0000" || retorno == "0000")
            {
                retorno = "0.000";
            }

            FechaBalanca();
            return retorno;
        }

        /// <summary>
        /// Opens the DLL port again, takes the scale's string and reshapes it according to
        /// MarcaBalanca; any other brand gets the raw string back. FechaBalanca closes the DLL port
        /// only when ModeloBalanca is 3.
        /// </summary>
        private string RecebeModelo3()
        {
            string pesoBalanca = "";
            _AbrePortaSerial(PortaBalanca);
            pesoBalanca = _LePeso();
            Console.WriteLine($"[BalancaCheckout] Modelo 3 - Retorno Original: {pesoBalanca}");

            if (MarcaBalanca == "Urano")
            {
                // Strips the label and the unit, then left-pads with zeros to 24 characters so
                // that the comma inserted at index 21 leaves three decimals: "1234" becomes twenty
                // zeros followed by "1,234".
                pesoBalanca = pesoBalanca.Replace("*PESO:", "").Replace("g", "").Trim().PadLeft(24, '0');
                pesoBalanca = pesoBalanca.Insert(21, ",");
                try
                {
                    // Convert.ToDecimal uses the current culture, so the comma counts as the
                    // decimal separator only in a culture that uses one; zero, negative or
                    // unparsable values give an empty string, and other values are formatted with
                    // three decimals.
                    if (Convert.ToDecimal(pesoBalanca) <= 0)
                        pesoBalanca = "";
                    else
                        pesoBalanca = Convert.ToDecimal(pesoBalanca).ToString("N3");
                }
                catch
                {
                    pesoBalanca = "";
                }
            }
            else if (MarcaBalanca == "UranoPop")
            {
                // UranoPop takes the six characters starting at index 18 and turns a decimal comma
                // into a point.
                pesoBalanca = pesoBalanca.Substring(18, 6).Replace(",", ".").Trim();
            }
            else if (MarcaBalanca == "Urano6")
            {
                // Urano6 uses characters 2 and 3 as the integer part and characters 4 to 6 as the
                // decimals: a reply whose characters 2 to 6 are 01234 gives "01.234".
                pesoBalanca = pesoBalanca.Substring(2, 2) + "." + pesoBalanca.Substring(4, 3);
            }

            Console.WriteLine($"[BalancaCheckout] Modelo 3 - Retorno Processado: {pesoBalanca}");
            FechaBalanca();
            return pesoBalanca;
        }

        /// <summary>
        /// Model 4 has no reader, Pede sends nothing for it, and this always returns an empty
        /// string.
        /// </summary>
        private string RecebeModelo4()
        {
            return "";
        }

        /// <summary>
        /// Filters digits the same way as model 1, but always places the point three places from
        /// the right.
        /// </summary>
        private string RecebeModelo5()
        {
            // Magna
            string retorno = "";
            string pesoMontado = "";

            if (!string.IsNullOrEmpty(PortaBalanca))
            {
                //Buffer de bytes a ser lido
                byte[] readBuffer = new byte[_serialPort.BytesToRead];
                _serialPort.Read(readBuffer, 0, readBuffer.Length);

                //Trata leitura da balança
                foreach (byte b in readBuffer)
                {
                    if (b >= 0x30 && b <= 0x39)
                    { // se o byte corresponde a um numero ascii
                        char c = Convert.ToChar(b);
                        pesoMontado = pesoMontado + Convert.ToString(c);
                    }
                }
                Console.WriteLine($"[BalancaCheckout] Modelo 5 - Recebido: {pesoMontado}");
                // Fewer than three digits leave the result empty. "12345"
                // becomes "12.345".
                if (pesoMontado.Length > 2)
                    retorno = pesoMontado.Insert(pesoMontado.Length - 3, ".");
            }

            // A zero reading such as "00000" formats as "00.000" and is returned as an empty
            // string.
            if (retorno == "00.000" || retorno == "0.000" || retorno == "0.0000")
            {
                retorno = "";
            }

            FechaBalanca();
            return retorno;
        }

        /// <summary>
        /// Filters digits as in model 1, keeps only the first five and places three decimals.
        /// </summary>
        private string RecebeModelo6()
        {
            // Filizola CI-30
            string retorno = "";
            string pesoMontado = "";

            if (!string.IsNullOrEmpty(PortaBalanca))
            {
                //Buffer de bytes a ser lido
                byte[] readBuffer = new byte[_serialPort.BytesToRead];
                _serialPort.Read(readBuffer, 0, readBuffer.Length);

                //Trata leitura da balança
                foreach (byte b in readBuffer)
                {
                    if (b >= 0x30 && b <= 0x39)
                    { // se o byte corresponde a um numero ascii
                        char c = Convert.ToChar(b);
                        pesoMontado = pesoMontado + Convert.ToString(c);
                    }
                }
                Console.WriteLine($"[BalancaCheckout] Modelo 6 - Recebido: {pesoMontado}");

                // More than five digits keeps the first five, so "123456789" gives "12345" and
                // then "12.345"; five or fewer digits become "0000", which formats as "0.000" and
                // is cleared to empty below.
                if (pesoMontado.Length > 5)
                    pesoMontado = pesoMontado.Substring(0, 5);
                else
                    pesoMontado = "0000";

                retorno = pesoMontado.Insert(pesoMontado.Length - 3, ".");
            }
            if (retorno == "00.000" || retorno == "0.000" || retorno == "0.0000")
            {
                retorno = "";
            }

            FechaBalanca();
            return retorno;
        }

        /// <summary>
        /// This sends its own request byte again, even when Pede has already sent one. The finally
        /// block closes the port directly and clears _Status.
        /// </summary>
        private string RecebeModelo7()
        {
            // Modelo 7 - Urano Direta
            // Fluxo: envia comando ENQ (0x05), lê peso, fecha porta
            try
            {
                // This local peso hides the peso field, so model 7 leaves the field unchanged.
                string peso = "";

                // Envia ENQ (0x05) para solicitar leitura
                System.Threading.Thread.Sleep(10);
                _serialPort.RtsEnable = true;
                _serialPort.Write(new byte[] { (byte)0x5 }, 0, 1);
                // Raised to 6000 ms after the write; this replaces the TimeOutBalanca value only
                // on this SerialPort instance, and the next OpenPorta builds a new one.
                _serialPort.ReadTimeout = 6000;

                // ReadExisting returns only the bytes available at this moment, so the reply must
                // already have arrived during Pede's wait and the short sleep above.
                try
                {
                    // Ler os dados respondidos pela balança
                    string retorno = _serialPort.ReadExisting();

                    // A non-empty reply is cut by position: characters 2 and 3 become the integer
                    // part and characters 4 to 6 the decimals, so characters 01234 give "01.234";
                    // a reply shorter than seven characters throws in Substring and ends up in the
                    // outer catch.
                    if (!string.IsNullOrEmpty(retorno))
                    {
                        Console.WriteLine($"[BalancaCheckout] Modelo 7 - Retorno Original: {retorno}");

                        // Converter índices [2,2] e [4,3] para formato decimal
                        peso = retorno.Substring(2, 2) + "." + retorno.Substring(4, 3);
                        Console.WriteLine($"[BalancaCheckout] Modelo 7 - Peso: {peso}");

                        System.Threading.Thread.Sleep(10);
                        // Closes the port and clears _Status before returning, so the finally
                        // block then finds the port already closed.
                        FechaBalanca();
                        return peso;
                    }
                    else
                    {
                        Console.WriteLine("[BalancaCheckout] Modelo 7 - Falha ao ler peso");
                    }
                }
                catch (TimeoutException)
                {
                    // On a timeout the port is closed here, and control falls through to the empty
                    // return.
                    if (_serialPort.IsOpen)
                        _serialPort.Close();
                }
            }
            catch (Exception ex)
            {
                // Any other failure, such as a reply too short for Substring or writing to a port
                // that was never opened, is logged and ends in an empty result instead of being
                // thrown.
                Console.WriteLine($"[BalancaCheckout] Erro Modelo 7: {ex.Message}");
            }
            finally
            {
                // Runs on every exit, including the successful return, so the next Pede always
                // reopens the port.
                if (_serialPort != null && _serialPort.IsOpen)
                {
                    _serialPort.Close();
                }
                _Status = false;
            }

            return "";
        }

        #endregion "RecebeModelo"

        #region "Métodos Serial Port"

        /// <summary>
        /// Builds a new SerialPort from the configuration properties and opens it; an empty name
        /// leaves the new instance closed without any error. Open failures are logged and rethrown,
        /// so Inicializa does not set _Status.
        /// </summary>
        private void OpenPorta(string porta)
        {
            _serialPort = new SerialPort();

            if (!string.IsNullOrEmpty(porta))
            {
                try
                {
                    _serialPort.PortName = porta;
                    _serialPort.BaudRate = BaudRateBalanca;
                    _serialPort.Parity = ParityBalanca;
                    _serialPort.DataBits = DataBitsBalanca;
                    _serialPort.StopBits = StopBitsBalanca;
                    _serialPort.Handshake = HandShakeBalanca;
                    _serialPort.ReadTimeout = TimeOutBalanca;
                    _serialPort.WriteTimeout = TimeOutBalanca;

                    _serialPort.Open();
                    // Drops bytes received before this point, so a stale reply is not read as the
                    // answer to the coming request.
                    _serialPort.DiscardInBuffer();
                    Console.WriteLine($"[BalancaCheckout] Porta {porta} aberta com sucesso");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[BalancaCheckout] Erro ao abrir porta {porta}: {ex.Message}");
                    throw;
                }
            }
        }

        /// <summary>
        /// Does nothing when no port exists or it is already closed; the instance is kept until
        /// OpenPorta replaces it.
        /// </summary>
        private void ClosePorta()
        {
            if (_serialPort != null && _serialPort.IsOpen)
            {
                _serialPort.Close();
                Console.WriteLine("[BalancaCheckout] Porta fechada");
            }
        }

        /// <summary>
        /// The names come from SerialPort.GetPortNames and can be assigned to PortaBalanca; each
        /// call returns a new list.
        /// </summary>
        public List<string> ListarPortasDisponiveis()
        {
            return new List<string>(SerialPort.GetPortNames());
        }

        #endregion "Métodos Serial Port"
    }
}
