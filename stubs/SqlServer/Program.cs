// Sustituto de SQL Server (que no se puede tener en estas máquinas): habla la parte de TDS 7.4 que envía el código
// del proyecto (PRELOGIN sin TLS, LOGIN7 con usuario SQL, RPC a procedimientos almacenados con parámetros NVARCHAR
// o NULL) y pasa el trabajo a MariaDB con MySqlConnector: cada conexión TDS tiene su propia conexión a MariaDB.
// Ajustes: SQLSERVER_PUERTO (puerto de escucha, 1433 por defecto), MARIADB_PUERTO (3306 por defecto).
using System.Data;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

class Programa
{
    public static int PuertoMariaDb;

    static int Puerto(string variable, int porDefecto)
    {
        return int.TryParse(Environment.GetEnvironmentVariable(variable), out int p) ? p : porDefecto;
    }

    static void Main()
    {
        int puerto = Puerto("SQLSERVER_PUERTO", 1433);
        PuertoMariaDb = Puerto("MARIADB_PUERTO", 3306);
        // Only the loopback address is bound, so unlike SQL Server no other machine can connect.
        var oyente = new TcpListener(IPAddress.Loopback, puerto);
        oyente.Start();
        Console.WriteLine($"SqlServer (stand-in) en 127.0.0.1:{puerto} -> MariaDB 127.0.0.1:{PuertoMariaDb}");
        while (true)
        {
            var cliente = oyente.AcceptTcpClient();
            new Thread(() => new Sesion(cliente).Atender()) { IsBackground = true }.Start();
        }
    }
}

class Sesion
{
    static readonly byte[] Colacion = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS

    static readonly byte[] RespuestaPreLogin =
    {
        0x00, 0, 21, 0, 6,      // VERSION
        0x01, 0, 27, 0, 1,      // ENCRYPTION
        0x02, 0, 28, 0, 1,      // INSTOPT
        0x04, 0, 29, 0, 1,      // MARS
        0xFF,
        12, 0, 0x07, 0xD0, 0, 0,
        0x02,                   // ENCRYPT_NOT_SUP: nunca TLS
        0x00,
        0x00
    };

    readonly TcpClient cliente;
    readonly NetworkStream red;
    MySqlConnection maria;
    int tamPaquete = 4096;

    public Sesion(TcpClient c)
    {
        cliente = c;
        red = c.GetStream();
    }

    public void Atender()
    {
        try
        {
            while (true)
            {
                var (tipo, datos) = LeerMensaje();
                if (tipo == 0x12)
                {
                    Enviar(RespuestaPreLogin);
                }
                else if (tipo == 0x10)
                {
                    Enviar(Login(datos, out int tamNegociado));
                    if (maria == null)
                    {
                        break;
                    }
                    tamPaquete = tamNegociado;
                }
                else if (tipo == 0x03 && maria != null)
                {
                    Enviar(Rpc(datos));
                }
                else
                {
                    // SQL batches, attention signals and any RPC sent before a successful login
                    // end the connection here, whereas SQL Server would run the batch or cancel
                    // the request.
                    Console.Error.WriteLine($"Paquete TDS 0x{tipo:X2} no soportado; se cierra la conexión");
                    break;
                }
            }
        }
        catch (IOException)
        {
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
        }
        finally
        {
            maria?.Dispose();
            cliente.Dispose();
        }
    }

    // Un mensaje puede llegar en varios paquetes: se lee hasta el bit EOM.
    // El bit RESETCONNECTION (0x08) de una conexión del pool se acepta sin más.
    (int, byte[]) LeerMensaje()
    {
        var datos = new MemoryStream();
        var cabecera = new byte[8];
        while (true)
        {
            // A reset request leaves the MariaDB session untouched, so its variables and temporary
            // tables persist, unlike SQL Server, which resets session state.
            red.ReadExactly(cabecera);
            var cuerpo = new byte[((cabecera[2] << 8) | cabecera[3]) - 8];
            red.ReadExactly(cuerpo);
            datos.Write(cuerpo);
            if ((cabecera[1] & 0x01) != 0)
            {
                return (cabecera[0], datos.ToArray());
            }
        }
    }

    // Respuesta (tipo 0x04) en paquetes del tamaño negociado; EOM en el último.
    void Enviar(byte[] datos)
    {
        int maximo = tamPaquete - 8;
        byte idPaquete = 1;
        for (int i = 0; i == 0 || i < datos.Length; i += maximo)
        {
            int n = Math.Min(maximo, datos.Length - i);
            bool ultimo = i + n >= datos.Length;
            var paquete = new byte[n + 8];
            paquete[0] = 0x04;
            paquete[1] = (byte)(ultimo ? 0x01 : 0x00);
            paquete[2] = (byte)((n + 8) >> 8);
            paquete[3] = (byte)(n + 8);
            paquete[6] = idPaquete++;
            Array.Copy(datos, i, paquete, 8, n);
            red.Write(paquete);
        }
    }

    static ushort U16(byte[] d, int p)
    {
        return BitConverter.ToUInt16(d, p);
    }

    static string Texto(byte[] d, int p, int bytes)
    {
        return Encoding.Unicode.GetString(d, p, bytes);
    }

    // LOGIN7: usuario, clave, base de datos y tamaño de paquete pedido; se abre MariaDB con ellos.
    byte[] Login(byte[] d, out int tam)
    {
        string Campo(int pos) => Texto(d, U16(d, pos), U16(d, pos + 2) * 2);
        string usuario = Campo(40);
        string baseDatos = Campo(68);
        // Contraseña ofuscada: por byte, XOR 0xA5 y luego intercambio de nibbles.
        var clave = new byte[U16(d, 46) * 2];
        for (int i = 0; i < clave.Length; i++)
        {
            int b = d[U16(d, 44) + i] ^ 0xA5;
            clave[i] = (byte)((b << 4) | (b >> 4));
        }
        int pedido = (int)BitConverter.ToUInt32(d, 8);
        tam = pedido < 512 ? 4096 : Math.Min(pedido, 32767);

        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        var cadena = new MySqlConnectionStringBuilder
        {
            Server = "127.0.0.1",
            Port = (uint)Programa.PuertoMariaDb,
            UserID = usuario,
            Password = Encoding.Unicode.GetString(clave),
            Database = baseDatos,
            Pooling = false
        };
        try
        {
            maria = new MySqlConnection(cadena.ConnectionString);
            maria.Open();
        }
        catch (MySqlException e)
        {
            Console.Error.WriteLine($"Login de '{usuario}' rechazado por MariaDB: {e.Message}");
            maria?.Dispose();
            maria = null;
            Error(w, 18456, 14, $"Login failed for user '{usuario}'.");
            Done(w, 0xFD, 0x0002, 0, 0);
            return ms.ToArray();
        }

        Token(w, 0xE3, t =>
        {
            t.Write((byte)1);
            BVarchar(t, baseDatos);
            BVarchar(t, "master");
        });
        Token(w, 0xE3, t =>
        {
            t.Write((byte)7);
            t.Write((byte)5);
            t.Write(Colacion);
            t.Write((byte)0);
        });
        Token(w, 0xAD, t =>
        {
            t.Write((byte)1);
            t.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarchar(t, "Microsoft SQL Server");
            t.Write(new byte[] { 12, 0, 0x07, 0xD0 });
        });
        string nuevoTam = tam.ToString();
        Token(w, 0xE3, t =>
        {
            t.Write((byte)4);
            BVarchar(t, nuevoTam);
            BVarchar(t, "4096");
        });
        Done(w, 0xFD, 0, 0, 0);
        return ms.ToArray();
    }

    // RPC: procedimiento y parámetros -> CALL en MariaDB; cada resultado vuelve como tabla.
    byte[] Rpc(byte[] d)
    {
        var ms = new MemoryStream();
        var w = new BinaryWriter(ms);
        try
        {
            // ALL_HEADERS, including any transaction descriptor, has no effect here, unlike SQL
            // Server, which applies it.
            int p = BitConverter.ToInt32(d, 0);     // ALL_HEADERS: se salta entero
            int largo = U16(d, p);
            // Only a procedure name is read; the procedure-ID form that SQL Server also accepts is
            // not handled.
            string procedimiento = Texto(d, p + 2, largo * 2);
            p += 2 + largo * 2 + 2;                 // nombre y OptionFlags

            using var cmd = new MySqlCommand(procedimiento, maria) { CommandType = CommandType.StoredProcedure };
            while (p < d.Length && d[p] != 0xFF && d[p] != 0xFE)
            {
                string nombre = Texto(d, p + 1, d[p] * 2);
                p += 1 + d[p] * 2 + 1;              // nombre y StatusFlags
                // Status flags are skipped, so output parameters get no RETURNVALUE token back as
                // they would from SQL Server.
                cmd.Parameters.AddWithValue(nombre.TrimStart('@'), LeerValor(d, ref p));
            }

            using var r = cmd.ExecuteReader();
            do
            {
                if (r.FieldCount > 0)
                {
                    EscribirResultado(w, r);
                }
            }
            while (r.NextResult());
            // The status is 0 whatever the procedure returns, while SQL Server sends the
            // procedure's own return value.
            w.Write((byte)0x79);                    // RETURNSTATUS 0
            w.Write(0);
            Done(w, 0xFE, 0, 0, 0);
        }
        catch (Exception e)
        {
            // MariaDB error numbers pass through unchanged, or 50000 otherwise, so they differ
            // from SQL Server's numbers for the same failure.
            int numero = e is MySqlException me && me.Number > 0 ? me.Number : 50000;
            Error(w, numero, 16, e.Message);
            Done(w, 0xFE, 0x0002, 0, 0);
        }
        return ms.ToArray();
    }

    // TYPE_INFO y valor de un parámetro: NVARCHAR/NCHAR y NULL.
    static object LeerValor(byte[] d, ref int p)
    {
        byte tipo = d[p++];
        if (tipo == 0x1F)
        {
            return DBNull.Value;
        }
        if (tipo != 0xE7 && tipo != 0xEF)
        {
            throw new NotSupportedException($"Tipo de parámetro TDS 0x{tipo:X2} no soportado");
        }
        p += 2 + 5;                                 // largo máximo y colación
        int n = U16(d, p);
        p += 2 + (n == 0xFFFF ? 0 : n);
        return n == 0xFFFF ? DBNull.Value : Texto(d, p - n, n);
    }

    // COLMETADATA, ROWs y DONEINPROC (DONE_MORE | DONE_COUNT) de un conjunto de resultados.
    // Tipos: enteros -> INTN(8), decimales -> FLTN(8), fechas -> DATETIMN(8), resto -> NVARCHAR(MAX).
    static void EscribirResultado(BinaryWriter w, MySqlDataReader r)
    {
        var tipos = new char[r.FieldCount];
        w.Write((byte)0x81);
        w.Write((ushort)r.FieldCount);
        for (int i = 0; i < r.FieldCount; i++)
        {
            Type t = r.GetFieldType(i);
            // Unlike SQL Server, integers of any size go out as bigint, decimals as float (losing
            // exact precision) and every other type as nvarchar(max).
            tipos[i] = t == typeof(DateTime) ? 'D'
                : t == typeof(decimal) || t == typeof(double) || t == typeof(float) ? 'F'
                : t.IsPrimitive && t != typeof(char) ? 'I' : 'S';
            w.Write(0);                             // UserType
            w.Write((ushort)0x0001);                // Nullable
            switch (tipos[i])
            {
                case 'I': w.Write(new byte[] { 0x26, 8 }); break;
                case 'F': w.Write(new byte[] { 0x6D, 8 }); break;
                case 'D': w.Write(new byte[] { 0x6F, 8 }); break;
                default: w.Write(new byte[] { 0xE7, 0xFF, 0xFF }); w.Write(Colacion); break;
            }
            BVarchar(w, r.GetName(i));
        }

        long filas = 0;
        while (r.Read())
        {
            filas++;
            w.Write((byte)0xD1);
            for (int i = 0; i < r.FieldCount; i++)
            {
                object v = r.GetValue(i);
                bool nulo = v is DBNull;
                if (tipos[i] == 'S')
                {
                    if (nulo)
                    {
                        w.Write(ulong.MaxValue);
                        continue;
                    }
                    byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
                    w.Write((ulong)b.Length);
                    if (b.Length > 0)
                    {
                        w.Write(b.Length);
                        w.Write(b);
                    }
                    w.Write(0);
                    continue;
                }
                w.Write((byte)(nulo ? 0 : 8));
                if (nulo)
                {
                    continue;
                }
                if (tipos[i] == 'I')
                {
                    w.Write(Convert.ToInt64(v));
                }
                else if (tipos[i] == 'F')
                {
                    w.Write(Convert.ToDouble(v));
                }
                else
                {
                    var f = (DateTime)v;
                    w.Write((f.Date - new DateTime(1900, 1, 1)).Days);
                    w.Write((uint)(f.TimeOfDay.Ticks * 3 / 100000));   // 1/300 s
                }
            }
        }
        Done(w, 0xFF, 0x0011, 0xC1, filas);
    }

    static void BVarchar(BinaryWriter w, string s)
    {
        w.Write((byte)s.Length);
        w.Write(Encoding.Unicode.GetBytes(s));
    }

    static void Token(BinaryWriter w, byte tipo, Action<BinaryWriter> cuerpo)
    {
        var ms = new MemoryStream();
        cuerpo(new BinaryWriter(ms));
        w.Write(tipo);
        w.Write((ushort)ms.Length);
        w.Write(ms.ToArray());
    }

    static void Done(BinaryWriter w, byte tipo, ushort estado, ushort comando, long filas)
    {
        w.Write(tipo);
        w.Write(estado);
        w.Write(comando);
        w.Write(filas);
    }

    static void Error(BinaryWriter w, int numero, byte clase, string mensaje)
    {
        Token(w, 0xAA, t =>
        {
            t.Write(numero);
            t.Write((byte)1);
            t.Write(clase);
            t.Write((ushort)mensaje.Length);
            t.Write(Encoding.Unicode.GetBytes(mensaje));
            BVarchar(t, "SqlServerStub");
            BVarchar(t, "");
            t.Write(0);
        });
    }
}
