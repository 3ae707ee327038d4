/*
 * Reads and writes user accounts in SQLite. Each public method opens its own connection through
 * Database.OpenConnection. GetById loads a user row and then fills in its permission set. Save and
 * SetActive reuse the connection-bound GetById to check that the acting user is a super admin
 * before changing anything. Each write runs in one transaction that covers the user row, the
 * replaced user_permissions rows and an audit_log entry, so the audit record commits or rolls back
 * with the change. PINs are stored only as PasswordHasher output.
 */
namespace OutPOSt.Data
{
 using Microsoft.Data.Sqlite;
 using System;
 using System.Collections.Generic;
 using System.Linq;
 using OutPOSt.Infrastructure;
 using OutPOSt.Models;
 using OutPOSt.Security;

    public sealed class UserRepository
    {
        public UserRepository() { }
        /// <summary>
        /// Returns every user joined to its role. Super admins come first, then active before
        /// inactive users, then display name ignoring case, with id as the last tie-break so equal
        /// names keep a stable order. Permissions are not loaded here, so User.Permissions is left
        /// as the model sets it.
        /// </summary>
        public List<User> GetAll()
        {
            var result = new List<User>();
            using var connection = Database.OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = @"
SELECT u.id,u.login,u.display_name,r.name,COALESCE(r.code,''),u.is_active,COALESCE(u.is_super_admin,0),u.last_login_at
FROM users u JOIN roles r ON r.id=u.role_id
ORDER BY u.is_super_admin DESC,u.is_active DESC,u.display_name COLLATE NOCASE,u.id;";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // A NULL last_login_at becomes an empty string, which fails the parse below and
                // shows as a dash.
                var last = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
                // The stored value is round-trip text. When it parses, it is shown in local time
                // as day.month.year hours:minutes, and any text that does not parse also shows as
                // a dash.
                var lastText = DateTime.TryParse(last, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
                    ? parsed.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : "—";
                result.Add(new User
                {
                    Id = reader.GetInt64(0),
                    Login = reader.GetString(1),
                    DisplayName = reader.GetString(2),
                    RoleName = reader.GetString(3),
                    RoleCode = reader.GetString(4),
                    IsActive = reader.GetInt64(5) != 0,
                    IsSuperAdmin = reader.GetInt64(6) != 0,
                    LastLoginAtText = lastText
                });
            }
            return result;
        }

        /// <summary>
        /// Opens a connection just for this lookup and returns null when no user has that id.
        /// </summary>
        public User GetById(long id)
        {
            using var connection=Database.OpenConnection();
            return GetById(connection,id);
        }

        /// <summary>
        /// Runs on the caller's connection so Save and SetActive can share it. The using block
        /// disposes the reader before LoadPermissions runs a second command on the same connection.
        /// An unknown id returns null before any permissions are read.
        /// </summary>
        internal User GetById(SqliteConnection c,long id)
        {
            User result=null;
            using(var command=c.CreateCommand())
            {
                // COALESCE turns a missing role code into an empty string and a NULL super-admin
                // flag into 0, so GetString(4) and GetInt64(6) never read NULL.
                command.CommandText="SELECT u.id,u.login,u.display_name,r.name,COALESCE(r.code,''),u.is_active,COALESCE(u.is_super_admin,0)\r\nFROM users u JOIN roles r ON r.id=u.role_id WHERE u.id=@id LIMIT 1;";
                command.Parameters.AddWithValue("@id",id);
                using var reader=command.ExecuteReader();
                if(!reader.Read())return null;
                result=new User{Id=reader.GetInt64(0),Login=reader.GetString(1),DisplayName=reader.GetString(2),RoleName=reader.GetString(3),RoleCode=reader.GetString(4),IsActive=reader.GetInt64(5)!=0,IsSuperAdmin=reader.GetInt64(6)!=0};
            }
            LoadPermissions(c,result);
            return result;
        }

        /// <summary>
        /// Builds the whole PermissionKeys.All catalogue in its own order and ticks only the keys
        /// that have an explicit allowed row. It does not apply Admin or Guest role defaults the
        /// way LoadPermissions does. A null userId returns the catalogue with every item unticked.
        /// </summary>
        public List<UserPermissionItem> GetPermissionItems(long? userId)
        {
            var allowed=new HashSet<string>();
            if(userId.HasValue)
                using(var connection=Database.OpenConnection())
                using(var command=connection.CreateCommand())
                {
                    command.CommandText="SELECT permission_key FROM user_permissions WHERE user_id=@id AND is_allowed=1;";
                    command.Parameters.AddWithValue("@id",userId.Value);
                    using var reader=command.ExecuteReader();
                    while(reader.Read())allowed.Add(reader.GetString(0));
                }
            return PermissionKeys.All.Select(x=>new UserPermissionItem{Key=x.Key,Group=x.Group,Title=x.Title,IsAllowed=allowed.Contains(x.Key)}).ToList();
        }

        /// <summary>
        /// Creates the user when Id is 0 and updates it otherwise, then returns the id. Login,
        /// display name and PIN are validated before the database is opened. The actor's
        /// super-admin check happens on the same connection that performs the write.
        /// </summary>
        public long Save(User user,string newPin,IEnumerable<string> customPermissions,long actorUserId)
        {
            if(user==null)throw new ArgumentNullException("user");
            // The login is trimmed first, so "  cashier " is stored and compared as "cashier", and
            // a login of only spaces fails the length check.
            var login=(user.Login??string.Empty).Trim();
            if(login.Length<1)throw new InvalidOperationException("Вкажіть логін користувача.");
            if(login.Length>40)throw new InvalidOperationException("Логін занадто довгий.");
            if(string.IsNullOrWhiteSpace(user.DisplayName))user.DisplayName=login;
            var role=NormalizeRole(user.RoleCode);
            // A new user must get a valid PIN. On update, a null or empty newPin keeps the current
            // hash, while a value such as "12a4" fails the next check.
            if(user.Id==0&&!IsValidPin(newPin))throw new InvalidOperationException("PIN має складатися рівно з 4 цифр.");
            if(!string.IsNullOrEmpty(newPin)&&!IsValidPin(newPin))throw new InvalidOperationException("PIN має складатися рівно з 4 цифр.");
            using(var connection=Database.OpenConnection())
            {
                var actor=GetById(connection,actorUserId);
                if(actor==null||!actor.IsSuperAdmin)throw new UnauthorizedAccessException("Користувачами може керувати лише головний Адмін.");
                // The comparison ignores case and skips the user's own id. Renaming "cashier" to
                // "Cashier" passes, but creating "CASHIER" while "cashier" exists throws.
                if(LoginExists(connection,login,user.Id))throw new InvalidOperationException("Користувач з таким логіном уже існує.");
                var target=user.Id==0?null:GetById(connection,user.Id);
                if(user.Id!=0&&target==null)throw new InvalidOperationException("Користувача не знайдено.");
                var isCreate=user.Id==0;
                // The role id is looked up before the transaction opens. A single UTC round-trip
                // timestamp is shared by the new row and the audit entry.
                var roleId=RoleId(connection,role); var now=DateTime.UtcNow.ToString("o");
                using var tx=connection.BeginTransaction();
                if(user.Id==0)
                {
                    using var cmd=connection.CreateCommand(); cmd.Transaction=tx;
 // A new user is never a super admin. last_insert_rowid() returns the new id from the same
 // command, and it is written back to user.Id so the permission rows and the audit entry refer to
 // it.
 cmd.CommandText="INSERT INTO users(login,password_hash,display_name,role_id,is_active,is_super_admin,created_at)\r\nVALUES(@login,@hash,@name,@role,@active,0,@now); SELECT last_insert_rowid();";
 cmd.Parameters.AddWithValue("@login",login);cmd.Parameters.AddWithValue("@hash",PasswordHasher.Hash(newPin));
 cmd.Parameters.AddWithValue("@name",user.DisplayName.Trim());cmd.Parameters.AddWithValue("@role",roleId);
 cmd.Parameters.AddWithValue("@active",user.IsActive?1:0);cmd.Parameters.AddWithValue("@now",now);
 user.Id=Convert.ToInt64(cmd.ExecuteScalar());
                }
                else
                {
                    // When the target is a super admin, the role is forced to Admin and the user
                    // stays active whatever was submitted. Reassigning role also skips the Custom
                    // branch and writes Admin into the audit text.
                    if(target.IsSuperAdmin){role="Admin";roleId=RoleId(connection,role);user.IsActive=true;}
                    using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;
                    cmd.CommandText="UPDATE users SET login=@login,display_name=@name,role_id=@role,is_active=@active WHERE id=@id;";
                    cmd.Parameters.AddWithValue("@login",login);cmd.Parameters.AddWithValue("@name",user.DisplayName.Trim());
                    cmd.Parameters.AddWithValue("@role",roleId);cmd.Parameters.AddWithValue("@active",user.IsActive?1:0);cmd.Parameters.AddWithValue("@id",user.Id);cmd.ExecuteNonQuery();}
                    // The password hash is replaced only when a PIN was supplied and already
                    // validated above.
                    if(!string.IsNullOrEmpty(newPin)){using var cmd=connection.CreateCommand();cmd.Transaction=tx;
                    cmd.CommandText="UPDATE users SET password_hash=@hash WHERE id=@id;";cmd.Parameters.AddWithValue("@hash",PasswordHasher.Hash(newPin));cmd.Parameters.AddWithValue("@id",user.Id);cmd.ExecuteNonQuery();}
                }
                // Existing permission rows are always removed. A user moved off Custom therefore
                // loses its explicit keys, and for Custom they are rewritten below.
                using(var cmd=connection.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="DELETE FROM user_permissions WHERE user_id=@id;";cmd.Parameters.AddWithValue("@id",user.Id);cmd.ExecuteNonQuery();}
                if(role=="Custom")
                {
                    var allowed=PermissionKeys.AllKeys();
                    // Unknown keys are dropped and duplicates collapse. For example,
                    // {"x","x","bogus"} inserts one row when only "x" is a known key, and a null
                    // list inserts none.
                    foreach(var key in (customPermissions??Enumerable.Empty<string>()).Where(allowed.Contains).Distinct())
                    {
                        using var cmd=connection.CreateCommand();cmd.Transaction=tx;
                        cmd.CommandText="INSERT INTO user_permissions(user_id,permission_key,is_allowed) VALUES(@id,@key,1);";
                        cmd.Parameters.AddWithValue("@id",user.Id);cmd.Parameters.AddWithValue("@key",key);cmd.ExecuteNonQuery();
                    }
                }
                // The audit details record the login, the normalized role and the active flag. The
                // PIN is noted only as changed, never by value.
                AddAudit(connection,tx,actorUserId,user.Id,isCreate?"UserCreate":"UserSave","Логін="+login+"; роль="+role+"; активний="+user.IsActive+(string.IsNullOrEmpty(newPin)?string.Empty:"; PIN змінено"),now);
                tx.Commit();return user.Id;
            }
        }

        /// <summary>
        /// The actor and target checks run before the transaction begins. The update and its audit
        /// entry then commit together, and a super-admin target is refused outright.
        /// </summary>
        public void SetActive(long userId,bool active,long actorUserId)
        {
            using(var c=Database.OpenConnection()){var actor=GetById(c,actorUserId);if(actor==null||!actor.IsSuperAdmin)throw new UnauthorizedAccessException("Користувачами може керувати лише головний Адмін.");var u=GetById(c,userId);if(u==null)throw new InvalidOperationException("Користувача не знайдено.");if(u.IsSuperAdmin)throw new InvalidOperationException("Головного Адміна не можна вимкнути.");using var tx=c.BeginTransaction();
 using(var cmd=c.CreateCommand()){cmd.Transaction=tx;cmd.CommandText="UPDATE users SET is_active=@a WHERE id=@id;";cmd.Parameters.AddWithValue("@a",active?1:0);cmd.Parameters.AddWithValue("@id",userId);cmd.ExecuteNonQuery();}
                AddAudit(c,tx,actorUserId,userId,"UserActive",active?"Користувача увімкнено":"Користувача вимкнено",DateTime.UtcNow.ToString("o"));tx.Commit();}
        }

        public static bool IsValidPin(string pin)
        {
            // Accepts exactly four characters from '0' to '9'. "0420" passes, while "42", "12345",
            // "12a4" and null fail.
            return pin!=null&&pin.Length==4&&pin.All(ch=>ch>='0'&&ch<='9');
        }

        private static string NormalizeRole(string role)
        {
            // Matching ignores case and everything else falls back to Admin. So "custom" gives
            // "Custom", and null, "" or "Manager" give "Admin".
            return string.Equals(role,"Guest",StringComparison.OrdinalIgnoreCase)?"Guest":
                   string.Equals(role,"Custom",StringComparison.OrdinalIgnoreCase)?"Custom":"Admin";
        }

        private static long RoleId(SqliteConnection c,string code)
        {
            // If no role has this code, ExecuteScalar returns null and Convert.ToInt64 turns it
            // into 0.
            using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id FROM roles WHERE code=@code LIMIT 1;";cmd.Parameters.AddWithValue("@code",code);
            return Convert.ToInt64(cmd.ExecuteScalar());}
        }

        private static bool LoginExists(SqliteConnection c,string login,long exceptId)
        {
            // Reads every other user and compares logins in C# with OrdinalIgnoreCase, so the
            // match does not depend on SQLite collation. Save passes the user's own id, which is 0
            // for a new user.
            using(var cmd=c.CreateCommand()){cmd.CommandText="SELECT id,login FROM users WHERE id<>@id;";cmd.Parameters.AddWithValue("@id",exceptId);using var r=cmd.ExecuteReader();while(r.Read())if(string.Equals(r.GetString(1),login,StringComparison.OrdinalIgnoreCase))return true;}
            return false;
        }

        private static void LoadPermissions(SqliteConnection c,User user)
        {
            if(user==null)return;
            // A super admin or any user with the Admin role gets every key, and role codes are
            // matched ignoring case.
            if(user.IsSuperAdmin||string.Equals(user.RoleCode,"Admin",StringComparison.OrdinalIgnoreCase)){user.Permissions=PermissionKeys.AllKeys();return;}
            if(string.Equals(user.RoleCode,"Guest",StringComparison.OrdinalIgnoreCase)){user.Permissions=PermissionKeys.GuestPermissions();return;}
            // Any other role code, including Custom or an empty code, gets only its explicit
            // is_allowed=1 rows.
            user.Permissions=new HashSet<string>();
            using var cmd=c.CreateCommand();cmd.CommandText="SELECT permission_key FROM user_permissions WHERE user_id=@id AND is_allowed=1;";cmd.Parameters.AddWithValue("@id",user.Id);
            using var r=cmd.ExecuteReader();while(r.Read())user.Permissions.Add(r.GetString(0));
        }

        private static void AddAudit(SqliteConnection c,SqliteTransaction tx,long actor,long target,string action,string details,string now)
        {
            // Uses the caller's transaction so the entry commits or rolls back with the change it
            // describes. entity_type is fixed to 'User'.
            using var cmd=c.CreateCommand();cmd.Transaction=tx;
 cmd.CommandText="INSERT INTO audit_log(user_id,action,entity_type,entity_id,details,created_at) VALUES(@u,@a,'User',@id,@d,@now);";
 cmd.Parameters.AddWithValue("@u",actor);cmd.Parameters.AddWithValue("@a",action);cmd.Parameters.AddWithValue("@id",target);cmd.Parameters.AddWithValue("@d",details);cmd.Parameters.AddWithValue("@now",now);cmd.ExecuteNonQuery();
        }
    }
}
