/*
 * Checks the repository rules the kernel relies on. Save reads back the ticket number the database
 * assigns. GetObjectBy turns parallel lists of columns and values into filters: a string value may
 * carry its own operator, an enum filters by its number, and a date with no time matches that
 * whole day. An optional third list groups the rows and a fourth orders them. Every test writes to
 * tables the other tests here do not query, so they share one database without cleanup.
 */
using Database;
using Kernel;
using Model;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Tpv.Tests
{
    /// <summary>
    /// Las reglas del repositorio en las formas en que lo llama el núcleo.
    /// </summary>
    public class TPVRepoTests
    {
        /// <summary>
        /// Midnight of a fixed day, so dia.AddHours(n) lands at hour n of that day and no test
        /// depends on today's date.
        /// </summary>
        static readonly DateTime dia = new DateTime(2024, 5, 1);

        static TPVRepoTests()
        {
            BaseDeDatos.Crear("tpv_test_repo");
        }

        [Fact]
        public void Save_lee_el_numero_de_ticket_que_da_la_base_de_datos()
        {
            CsFactura primera = new CsFactura { Nombre = "A" };
            primera.Save();
            CsFactura segunda = new CsFactura { Nombre = "B" };
            segunda.Save();
            // Saving an already saved row again must update it. If this call took a new ticket,
            // segunda would be two above primera and the next assert would fail.
            segunda.Save();

            Assert.Equal(primera.Ticket_num + 1, segunda.Ticket_num);
            // Reading the row back checks that the number kept in memory is the one the database
            // stored.
            Assert.Equal(segunda.Ticket_num, CsFactura.GetObject(segunda.Id).Single().Ticket_num);
        }

        [Fact]
        public void GetObjectBy_con_operadores_IS_LIKE_y_enum_como_Logic_Arqueo_caja_y_Logic_Producto()
        {
            // Three rows of type 1 (10 at 10h, −4 at 11h, 7 at 20h) and one of type 3; only the
            // first one passes every filter below.
            new CsHistorico_operacion { Tipo = 1, Importe = 10, Created_at = dia.AddHours(10) }.Save();
            new CsHistorico_operacion { Tipo = 1, Importe = -4, Created_at = dia.AddHours(11) }.Save();
            new CsHistorico_operacion { Tipo = 1, Importe = 7, Created_at = dia.AddHours(20) }.Save();
            new CsHistorico_operacion { Tipo = 3, Importe = 100, Created_at = dia.AddHours(9) }.Save();
            // AB1 has no Deleted_at and AB2 has one, so only a null check can tell them apart.
            new CsProducto_datos { Ref_garleto = "AB1" }.Save();
            new CsProducto_datos { Ref_garleto = "AB2", Deleted_at = dia }.Save();

            // A column may repeat to bound a range, and the dates are written with the "u"
            // pattern. Trace: type 1 keeps three rows, "> 0" drops −4, and "<= 12h" drops the 20h
            // row, leaving the 10 sale.
            List<CsHistorico_operacion> ventas = CsHistorico_operacion.GetObjectBy(new List<object> { "tipo", "importe", "created_at", "created_at" },
                new List<object> { 1, "> 0", ">= " + dia.ToString("u"), "<= " + dia.AddHours(12).ToString("u") }).ToList();
            Assert.Equal(10, ventas.Single().Importe);
            // The enum value Abrir_caja must filter as type 3, the only row carrying 100.
            Assert.Equal(100, CsHistorico_operacion.GetObjectBy("tipo", Logic_Historico_operacion.Tipo_historico_operacion.Abrir_caja).Single().Importe);
            // "IS NULL" drops AB2, so of the two rows matching the LIKE pattern only AB1 is left.
            Assert.Equal("AB1", CsProducto_datos.GetObjectBy(new List<object> { "ref_garleto", "deleted_at" }, new List<object> { "LIKE 'AB%'", "IS NULL" }).Single().Ref_garleto);
        }

        [Fact]
        public void GetObjectBy_ordena_por_el_cuarto_argumento_agrupa_por_el_tercero_y_una_fecha_sin_hora_es_el_dia()
        {
            // Three rows on the day in mixed time order, one of them for user 2, plus one on the
            // next day. This separates day matching from ordering.
            new CsOperacion { Usuario_id = 1, Terminal_id = 9, Created_at = dia.AddHours(12) }.Save();
            new CsOperacion { Usuario_id = 1, Terminal_id = 9, Created_at = dia.AddHours(10) }.Save();
            new CsOperacion { Usuario_id = 2, Terminal_id = 9, Created_at = dia.AddHours(11) }.Save();
            new CsOperacion { Usuario_id = 1, Terminal_id = 9, Created_at = dia.AddDays(1) }.Save();
            // Brand Y is saved twice, so grouping by marca must fold it into one row.
            foreach (string marca in new[] { "Y", "X", "Y" })
                new CsProducto { Campanya_id = "c1", Marca = marca }.Save();

            // Logic_Operacion.LoadDTG: las del día, las del usuario en el día, y Logic_Arqueo_caja: la última
            Assert.Equal(new[] { 12, 11, 10 }, CsOperacion.GetObjectBy("created_at", dia, null, "created_at").Reverse().Select(o => o.Created_at.Hour));
            // Adding usuario_id 1 drops the 11h row of user 2, leaving 10 and 12.
            Assert.Equal(new[] { 12, 10 }, CsOperacion.GetObjectBy(new List<object> { "usuario_id", "created_at" }, new List<object> { 1, dia }, null,
                new List<object> { "created_at" }).Reverse().Select(o => o.Created_at.Hour));
            // An order entry may carry DESC. With no date filter, the next-day row is the newest
            // and comes first.
            Assert.Equal(dia.AddDays(1), CsOperacion.GetObjectBy(new List<object> { "terminal_id" }, new List<object> { 9 }, null, new List<object> { "created_at DESC" }).First().Created_at);
            // Logic_Producto.LoadMarcasGarleto: una por marca
            Assert.Equal(new[] { "X", "Y" }, CsProducto.GetObjectBy(new List<object> { "campanya_id" }, new List<object> { "c1" }, new List<object> { "marca" },
                new List<object> { "marca" }).Select(p => p.Marca));
        }
    }
}
