using Database;
using MySqlConnector;
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// las clases de pruebas cambian la cadena de conexión del núcleo: una tras otra
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tpv.Tests
{
    static class BaseDeDatos
    {
        /// <summary>
        /// Crea de nuevo la base de datos _nombre con Tpv/tpv.sql y apunta a ella la cadena de conexión que usa el núcleo
        /// (la que nombra TPVConnectionStringName).
        /// </summary>
        public static void Crear(string _nombre)
        {
            ConnectionStringSettings cadena = ConfigurationManager.ConnectionStrings[ConfigurationManager.AppSettings["TPVConnectionStringName"]];
            using (MySqlConnection conexion = new MySqlConnection(cadena.ConnectionString))
            {
                conexion.Open();
                new MySqlCommand("DROP DATABASE IF EXISTS " + _nombre + "; CREATE DATABASE " + _nombre + "; USE " + _nombre + ";\n"
                    + File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tpv.sql")), conexion).ExecuteNonQuery();
            }
            // la configuración cargada es de solo lectura
            typeof(ConfigurationElement).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).First(f => f.Name.EndsWith("eadOnly")).SetValue(cadena, false);
            cadena.ConnectionString = new MySqlConnectionStringBuilder(cadena.ConnectionString) { Database = _nombre }.ConnectionString;
            TPVRepo.ResetInstance();
        }
    }
}
