using Database;
using Model.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// Usuario del TPV (tabla usuario); Usuario_id es el id del servidor, Password la md5 de la contraseña.
    /// </summary>
    public class CsUsuario : TPVRepo.Record<CsUsuario>, IUsuario
    {
        public int Usuario_id { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public int Grupo_id { get; set; }

        [JsonIgnore] public CsGrupo Grupo { get => Uno<CsGrupo>(Grupo_id); set => Asignar(value); }
        [JsonIgnore] public List<CsUsuario_rol> Usuario_rol { get => Varios<CsUsuario_rol>(Usuario_id, "usuario_id"); set => Asignar(value); }
    }

    public class CsGrupo : TPVRepo.Record<CsGrupo>
    {
        [JsonIgnore] public List<CsGrupo_rol> Grupo_rol { get => Varios<CsGrupo_rol>(Id, "grupo_id"); set => Asignar(value); }
    }

    public class CsGrupo_rol : TPVRepo.Record<CsGrupo_rol>
    {
        public int Grupo_id { get; set; }
        public int Rol_id { get; set; }
        public bool Activo { get; set; }
    }

    public class CsUsuario_rol : TPVRepo.Record<CsUsuario_rol>
    {
        public int Usuario_id { get; set; }
        public int Rol_id { get; set; }
        public bool Activo { get; set; }
    }

    /// <summary>
    /// Sesión del terminal en el servidor (respuesta de ValidateTPV).
    /// </summary>
    public class CSIdu
    {
        public string Idu { get; set; }
    }
}
