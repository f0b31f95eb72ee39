using Kernel;
using Model;
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace Tpv.Example
{
    /// <summary>
    /// Lo primero que hace el programa del TPV con el servidor del back-office (url): crea el núcleo, trae usuarios, campañas y
    /// productos, entra con un usuario de los traídos (login y contraseña de los argumentos; si no, ana/1234), muestra su nombre,
    /// busca un SKU (tercer argumento; si no, 000000100001) en la rejilla de productos como la pantalla de venta y la escribe.
    /// </summary>
    static class Program
    {
        static int Main(string[] _args)
        {
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);
            try
            {
                using (CsKernel kernel = new CsKernel())
                {
                    kernel.Logic_Usuario.UpdateUsuarios(null);
                    kernel.Logic_Campanya.UpdateCampanyas(null);
                    kernel.Logic_Producto.UpdateProductos(null, null, null, null);
                    Console.WriteLine("Traídos del servidor: " + kernel.Logic_Usuario.GetAllUsuarios().Count + " usuarios, campañas "
                        + string.Join(", ", kernel.Logic_Campanya.GetAllCampanyas().Select(c => c.Campanya_id + " " + c.Nombre)) + ", "
                        + CsProducto_datos.GetObjectBy("deleted_at", "IS NULL").Count() + " productos");

                    kernel.Logic_Usuario.ValidateUsuario(_args.Length > 0 ? _args[0] : "ana", _args.Length > 1 ? _args[1] : "1234");
                    Label usuario = new Label();
                    kernel.Logic_Usuario.LoadUsuarioName(usuario);
                    Console.WriteLine("Usuario: " + usuario.Text);

                    string sku = _args.Length > 2 ? _args[2] : "000000100001";
                    DataGridView productos = new DataGridView { BindingContext = new BindingContext() };
                    if (!kernel.Logic_Producto.LoadDTGBySkuGarleto(productos, sku, null))
                        throw new Exception("No se encuentra el SKU " + sku + ".");
                    Console.WriteLine("SKU " + sku + ":");
                    DataGridViewColumn[] columnas = productos.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToArray();
                    Console.WriteLine("  " + string.Join(" | ", columnas.Select(c => c.Name)));
                    foreach (DataRow fila in ((DataTable)productos.DataSource).Rows)
                        Console.WriteLine("  " + string.Join(" | ", columnas.Select(c => fila[c.Name])));
                    PictureBox imagen = new PictureBox();
                    kernel.Logic_Producto.LoadImageByProducto_datos_id(imagen, (string)((DataTable)productos.DataSource).Rows[0]["producto_datos_id"]);
                    Console.WriteLine("Imagen: " + imagen.Image.Width + "x" + imagen.Image.Height);
                }
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
