using Database;
using Model.Interfaces;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace Model
{
    /// <summary>
    /// Usuario del TPV (tabla usuario); Usuario_id es el id del servidor, Password la md5 de la contraseña.
    /// El servidor manda con cada usuario su grupo con los roles del grupo y los roles propios del usuario (Grupo, Usuario_rol):
    /// se leen del JSON, no se escriben; Copy los lleva y Save los guarda con él (Logic_Usuario.SaveUsuario).
    /// </summary>
    public class CsUsuario : TPVRepo.Record<CsUsuario>, IUsuario
    {
        public int Usuario_id { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string Name { get; set; }
        public int Grupo_id { get; set; }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public CsGrupo Grupo { get => Uno<CsGrupo>(Grupo_id, "grupo_id"); set => Asignar(value); }
        public bool ShouldSerializeGrupo() { return false; }
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<CsUsuario_rol> Usuario_rol { get => Varios<CsUsuario_rol>(Usuario_id, "usuario_id"); set => Asignar(value); }
        public bool ShouldSerializeUsuario_rol() { return false; }

        /// <summary>
        /// This hides the base Copy rather than overriding it. Through a
        /// TPVRepo.Record&lt;CsUsuario&gt; reference only base.Copy runs, and Grupo and Usuario_rol
        /// are not carried.
        /// </summary>
        public new void Copy(CsUsuario _origen)
        {
            base.Copy(_origen);
            Grupo = _origen.Grupo;
            Usuario_rol = _origen.Usuario_rol;
        }

        /// <summary>
        /// Save is hidden the same way as Copy. The user row is saved first. The group is then
        /// matched by its server Grupo_id and created when missing, so there is one local row per
        /// server group.
        /// </summary>
        public new void Save()
        {
            base.Save();
            CsGrupo grupo = Grupo;
            if (grupo != null)
            {
                CsGrupo grupo_db = CsGrupo.GetObjectBy("grupo_id", grupo.Grupo_id).FirstOrDefault() ?? new CsGrupo();
                grupo_db.Copy(grupo);
                grupo_db.Save();
                // Roles are replaced wholesale: all group roles, then all user roles, are deleted
                // before the received ones are saved.
                Reemplazar(CsGrupo_rol.GetObjectBy("grupo_id", grupo.Grupo_id), grupo.Grupo_rol, r => r.Grupo_id = grupo.Grupo_id);
            }
            Reemplazar(CsUsuario_rol.GetObjectBy("usuario_id", Usuario_id), Usuario_rol, r => r.Usuario_id = Usuario_id);
        }

        /// <summary>
        /// Las filas _antiguas dejan paso a las _nuevas (con su clave puesta por _clave).
        /// </summary>
        static void Reemplazar<R>(IEnumerable<R> _antiguas, List<R> _nuevas, System.Action<R> _clave) where R : TPVRepo.Record<R>, new()
        {
            // With a null _nuevas the old rows are still deleted, leaving none. Each new row gets
            // Id 0 and its key from _clave before Save.
            foreach (R r in _antiguas)
                r.Delete();
            foreach (R r in _nuevas ?? new List<R>())
            {
                r.Id = 0;
                _clave(r);
                r.Save();
            }
        }
    }

    /// <summary>
    /// Grupo de usuarios; Grupo_id es el id del servidor.
    /// </summary>
    public class CsGrupo : TPVRepo.Record<CsGrupo>
    {
        public int Grupo_id { get; set; }

        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<CsGrupo_rol> Grupo_rol { get => Varios<CsGrupo_rol>(Grupo_id, "grupo_id"); set => Asignar(value); }
        public bool ShouldSerializeGrupo_rol() { return false; }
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
