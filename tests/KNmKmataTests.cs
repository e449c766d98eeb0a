using System;
using System.Runtime.InteropServices;
using Xunit;

namespace KNmKmataBD.Tests
{
    /// <summary>
    /// Drives KNmKmata as the COM client does (Set_Appserver, ProgramLogin, then the call) against
    /// the stand-in server.
    /// </summary>
    public class KNmKmataTests : IClassFixture<StandIn>
    {
        readonly StandIn server;

        public KNmKmataTests(StandIn server)
        {
            this.server = server;
        }

        /// <summary>
        /// The login result is not checked, so an empty user still gives a client whose login was
        /// refused, and the reconnect test builds one this way.
        /// </summary>
        static KNmKmata Connect(StandIn server, string user)
        {
            KNmKmata com = new KNmKmata();
            com.Set_Appserver("localhost", server.Port);
            object dataOut;
            string error;
            com.ProgramLogin(new object[] { user, "clave" }, out dataOut, out error);
            return com;
        }

        KNmKmata Connect()
        {
            return Connect(server, "juan");
        }

        [Fact]
        public void ProgramLogin_GivesDataBack_AndRefusesAnEmptyUser()
        {
            using (KNmKmata com = new KNmKmata())
            {
                com.Set_Appserver("localhost", server.Port);
                object dataOut;
                string error;
                Assert.Equal(0, com.ProgramLogin(new object[] { "juan", "clave" }, out dataOut, out error));
                Assert.Equal(new object[] { "juan", "clave" }, (object[])dataOut);
                Assert.Equal(1, com.ProgramLogin(new object[] { "" }, out dataOut, out error));
                Assert.Equal("Usuario vacio", error);
            }
        }

        [Fact]
        public void Generic_SendsItems_AndDBNullAsOneEmptyItem()
        {
            using (KNmKmata com = Connect())
            {
                object dataOut;
                Assert.Equal(2, com.Generic(new object[] { "a", 7 }, out dataOut));
                Assert.Equal(new object[] { "a", 7 }, (object[])dataOut);
                Assert.Equal(1, com.Generic(DBNull.Value, out dataOut));
                Assert.Equal(new object[] { "" }, (object[])dataOut);
            }
        }

        /// <summary>
        /// Both clocks run on this machine, so a window of a minute each way covers the round trip.
        /// </summary>
        [Fact]
        public void BuscarFechaServidor_GivesTheServerClock()
        {
            using (KNmKmata com = Connect())
                Assert.InRange(com.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        /// <summary>
        /// With no assertion, this passes if neither call throws.
        /// </summary>
        [Fact]
        public void ActualizarSalidas_AndAsignaEmpresa_AreAccepted()
        {
            using (KNmKmata com = Connect())
            {
                com.ActualizarSalidas("NM001");
                com.AsignaEmpresa(new object[] { "01" });
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo_GivesProgramsBack_AndReportsANonArray()
        {
            using (KNmKmata com = Connect())
            {
                object dataOut;
                com.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "", "U", "juan", out dataOut);
                Assert.Equal(new object[] { "NM001", "NM002" }, (object[])dataOut);
                COMException ex = Assert.Throws<COMException>(() => com.BuscarPathProgramaArreglo("NM001", "", "U", "juan", out dataOut));
                Assert.Contains("InvalidCastException", ex.Message);
            }
        }

        [Fact]
        public void GenerarRMT_GivesTheCount()
        {
            using (KNmKmata com = Connect())
                Assert.Equal(3, com.GenerarRMT(new object[] { "a", "b", "c" }));
        }

        [Fact]
        public void EjecutarSQL_GivesResultAndItems()
        {
            using (KNmKmata com = Connect())
            {
                object dataOut;
                string error;
                Assert.Equal(0, com.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
                Assert.Equal(new object[] { "SELECT 1" }, (object[])dataOut);
                Assert.Equal("", error);
            }
        }

        [Fact]
        public void ProviderNames_AndParams()
        {
            using (KNmKmata com = Connect())
            {
                Assert.Equal("Empleados,Nomina", com.AS_GetProviderNames());
                object ownerData = "owner";
                Assert.Equal("owner", com.AS_GetParams("Empleados", ref ownerData));
            }
        }

        [Fact]
        public void ReadingRecords()
        {
            using (KNmKmata com = Connect())
            {
                int recsOut;
                object parameters = DBNull.Value;
                object ownerData = null;
                // The reply is ProviderName|length:CommandText|count:items. A null command text
                // arrives with length 0 and DBNull parameters as one empty item, which gives
                // Empleados|0:|1:, and RecsOut equals Count, 5.
                Assert.Equal("Empleados|0:|1:", com.AS_GetRecords("Empleados", 5, out recsOut, 0, null, ref parameters, ref ownerData));
                Assert.Equal(5, recsOut);
                Assert.Equal("", parameters);
                parameters = new object[] { "p1", 2 };
                // "SELECT 1" has 8 characters and { "p1", 2 } has two items joined as p1,2. The
                // ref parameters are expected back as an empty string after both calls.
                Assert.Equal("Empleados|8:SELECT 1|2:p1,2", com.AS_GetRecords("Empleados", 5, out recsOut, 0, "SELECT 1", ref parameters, ref ownerData));
                Assert.Equal("", parameters);
                Assert.Equal("a,b", com.AS_DataRequest("Empleados", new object[] { "a", "b" }));
                Assert.Equal("fila", com.AS_RowRequest("Empleados", "fila", 0, ref ownerData));
            }
        }

        [Fact]
        public void AS_ApplyUpdates_GivesDBNullForANullReply()
        {
            using (KNmKmata com = Connect())
            {
                int errorCount;
                object ownerData = null;
                Assert.Same(DBNull.Value, com.AS_ApplyUpdates("Empleados", "delta", 0, out errorCount, ref ownerData));
                Assert.Equal(0, errorCount);
            }
        }

        [Fact]
        public void AS_Execute_HandsOwnerDataBack()
        {
            using (KNmKmata com = Connect())
            {
                object parameters = "p";
                object ownerData = "owner";
                com.AS_Execute("Nomina", "UPDATE t", ref parameters, ref ownerData);
                Assert.Equal("owner", ownerData);
            }
        }

        [Fact]
        public void Fault_BecomesCOMExceptionWithItsMessage()
        {
            using (KNmKmata com = Connect())
            {
                int recsOut;
                object parameters = DBNull.Value;
                object ownerData = null;
                COMException ex = Assert.Throws<COMException>(() => com.AS_GetRecords("Otro", 5, out recsOut, 0, "", ref parameters, ref ownerData));
                Assert.Equal("Provider not served: Otro", ex.Message);
            }
        }

        [Fact]
        public void Reconnect_ReplaysTheStoredLogin()
        {
            // Uses its own StandIn, so killing that server leaves the shared fixture running.
            // Start reuses the same port, so both clients reach the new process. The juan client
            // is expected to succeed, and the refused client is expected to get the login error
            // text as its exception.
            using (StandIn restarted = new StandIn())
            using (KNmKmata com = Connect(restarted, "juan"))
            using (KNmKmata refused = Connect(restarted, ""))
            {
                // Dispose only kills the process and Start launches a new one, which the using
                // block kills at the end.
                restarted.Dispose();
                restarted.Start();
                object dataOut;
                string error;
                Assert.Equal(0, com.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
                Assert.Equal(new object[] { "SELECT 1" }, (object[])dataOut);
                COMException ex = Assert.Throws<COMException>(() => refused.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
                Assert.Equal("Usuario vacio", ex.Message);
            }
        }

        [Fact]
        public void Dispose_ClosesTheChannel()
        {
            // This client is not in a using block, since Dispose is the call under test.
            KNmKmata com = Connect();
            com.Dispose();
            object dataOut;
            Assert.Throws<COMException>(() => com.Generic(new object[] { "a" }, out dataOut));
        }
    }
}
