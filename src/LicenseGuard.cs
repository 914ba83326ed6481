/*
 * Decides what the running program may do, using string values fetched by key through Db.Setting
 * and trimmed by S. Each property re-reads its values on every access, so a changed value takes
 * effect on the next call. The license status is matched against three case-insensitive sets.
 * HasUsableLicense and IsLimitedMode combine that status with the identity, expiry and local-use
 * values to give three access modes: full, limited and locked. CanOpen adds role permissions and
 * per-package module lists on top of the mode. Check, CanWriteProducts and CanCreateProduct wrap
 * CanOpen with warning dialogs and the product count limit.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZenmeDex
{
    public static class LicenseGuard
    {
        /// <summary>
        /// Any status in this set denies both full and limited mode, whatever the other values are.
        /// </summary>
        private static readonly HashSet<string> HardBlockedStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase){"revoked","deleted","blocked","invalid","silindi","security_block","fraud_block"};
        /// <summary>
        /// These statuses still allow limited mode when a license identity exists and local use is
        /// on. A status in none of the three sets gives locked mode unless the license has expired.
        /// </summary>
        private static readonly HashSet<string> LocalOnlyStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase){"expired","suresi_doldu","süresi_doldu","passive","pasif","inactive","iptal","cancelled","canceled","suspended","disabled","past_due","overdue","unpaid","odenmedi","ödenmedi"};
        /// <summary>
        /// HasUsableLicense requires the status to be in this set. The default status "pending" is
        /// not in it, so a missing status never grants full access.
        /// </summary>
        private static readonly HashSet<string> ActiveStatuses = new HashSet<string>(StringComparer.OrdinalIgnoreCase){"active","configured","demo","trial","approved","onayli","onaylı","onaylandi","onaylandı"};

        /// <summary>
        /// Trims every value, so padded entries still compare equal to the literals used throughout
        /// this class.
        /// </summary>
        private static string S(string key,string def=""){return Db.Setting(key,def).Trim();}

        /// <summary>
        /// Lowercased, so the role comparisons below ignore case. An unset role is "", which is
        /// neither admin nor staff: CanOpen then skips the staff permission check.
        /// </summary>
        public static string CurrentRole=>S("current_user_role","").ToLowerInvariant();
        public static bool IsAdmin=>CurrentRole=="admin"||CurrentRole=="manager"||CurrentRole=="owner";
        public static bool IsStaff=>CurrentRole=="staff"||CurrentRole=="personel";

        /// <summary>
        /// Admin, manager and owner roles get every permission. Other roles read
        /// current_perm_&lt;key&gt;. If that entry is absent, can_sale and can_customers default to
        /// granted and every other key to denied. Only the exact value "1" grants a permission.
        /// </summary>
        public static bool UserPerm(string key)
        {
            if(IsAdmin)return true;
            return S("current_perm_"+key,key=="can_sale"||key=="can_customers"?"1":"0")=="1";
        }

        public static string PackageKey=>NormalizePackage(S("license_package",""));
        public static string Status=>S("license_status","pending").ToLowerInvariant();
        public static bool LocalUseAllowed=>S("local_use_allowed","1")=="1";
        /// <summary>
        /// A perpetual license makes IsExpired and IsCloudExpired return false, so its expiry dates
        /// are never consulted.
        /// </summary>
        public static bool IsPerpetual=>S("license_perpetual","0")=="1"||PackageKey=="lifetime";
        /// <summary>
        /// Both the key and the company code must be non-blank. Without them, neither full nor
        /// limited mode is possible.
        /// </summary>
        public static bool HasLicenseIdentity=>!string.IsNullOrWhiteSpace(S("cloud_license_key",""))&&!string.IsNullOrWhiteSpace(S("cloud_company_code",""));

        /// <summary>
        /// Matches substrings in a fixed order and returns the first hit. For example, "Pro
        /// Lifetime" contains "pro" and becomes "pro", not "lifetime". Unrecognised names pass
        /// through lowercased. Null or blank input becomes "none", which matches no package case in
        /// MaxProducts or MaxUsers.
        /// </summary>
        public static string NormalizePackage(string package)
        {
            package=(package??"").Trim().ToLowerInvariant();
            if(package.Contains("demo")||package.Contains("deneme"))return "demo";
            if(package.Contains("starter")||package.Contains("başlangıç")||package.Contains("baslangic"))return "starter";
            if(package.Contains("pro")||package.Contains("profesyonel"))return "pro";
            if(package.Contains("enterprise")||package.Contains("kurumsal"))return "enterprise";
            if(package.Contains("lifetime")||package.Contains("sınırsız")||package.Contains("sinirsiz")||package.Contains("suresiz")||package.Contains("süresiz"))return "lifetime";
            return package==""?"none":package;
        }

        public static bool IsHardBlocked(){return HardBlockedStatuses.Contains(Status);}

        /// <summary>
        /// An explicit expired status wins over any date. Otherwise only the date part of
        /// license_expire is compared with today, so a license ending today stays valid until
        /// tomorrow. A blank or unparseable date (parsed in the current culture) counts as not
        /// expired.
        /// </summary>
        public static bool IsExpired()
        {
            if(IsPerpetual)return false;
            if(Status=="expired"||Status=="suresi_doldu"||Status=="süresi_doldu")return true;
            string expire=S("license_expire","");
            if(string.IsNullOrWhiteSpace(expire))return false;
            return DateTime.TryParse(expire,out DateTime date)&&date.Date<DateTime.Today;
        }

        public static bool IsCloudExpired()
        {
            if(IsPerpetual)return false;
            // Uses cloud_expires_at and passes license_expire as the default. This lets cloud
            // features expire on their own date while local use follows license_expire.
            string expire=S("cloud_expires_at",S("license_expire",""));
            if(string.IsNullOrWhiteSpace(expire))return false;
            return DateTime.TryParse(expire,out DateTime date)&&date.Date<DateTime.Today;
        }

        /// <summary>
        /// Full mode needs an identity, no hard block, no expiry and an active-set status. An
        /// "active" license past its expiry date fails here but qualifies for IsLimitedMode,
        /// because the active and local-only sets share no entries and the two modes never overlap.
        /// </summary>
        public static bool HasUsableLicense()
        {
            if(!HasLicenseIdentity||IsHardBlocked()||IsExpired())return false;
            return ActiveStatuses.Contains(Status);
        }

        /// <summary>
        /// Limited mode requires an identity, local_use_allowed exactly "1" (the default when
        /// unset), and no hard block. Expiry then grants limited mode even when the status is in
        /// the active set.
        /// </summary>
        public static bool IsLimitedMode()
        {
            if(!HasLicenseIdentity||!LocalUseAllowed||IsHardBlocked())return false;
            if(IsExpired())return true;
            return LocalOnlyStatuses.Contains(Status);
        }

        public static bool IsLockedMode(){return !HasUsableLicense()&&!IsLimitedMode();}

        public static string AccessMode
        {
            get
            {
                if(HasUsableLicense())return "full";
                return IsLimitedMode()?"limited":"locked";
            }
        }

        /// <summary>
        /// The hard-block label is reached only when limited mode is false, which a hard block
        /// already guarantees.
        /// </summary>
        public static string AccessLabel
        {
            get
            {
                if(HasUsableLicense())return "Aktif Lisans";
                if(IsLimitedMode())return "Yerel Kullanım";
                if(IsHardBlocked())return "Güvenlik Kilidi";
                return "Lisans Gerekli";
            }
        }

        /// <summary>
        /// Shows the stored expiry string exactly as saved, without parsing or reformatting it.
        /// </summary>
        public static string LimitedModeMessage()
        {
            string expire=S("license_expire","");
            string expireLine=string.IsNullOrWhiteSpace(expire)?"":"\nLisans bitiş tarihi: "+expire;
            return "Lisans aktif abonelik modunda değil. Program Yerel Kullanım Modu'nda çalışmaya devam ediyor."+expireLine+"\n\nKullanılabilir: hızlı satış, ürün ekleme/düzenleme/pasifleştirme, stok, cari, alış faturası, satış geçmişi, raporlar, kritik stok, stok sayımı, fiş tasarımı, yedekleme ve güncelleme.\n\nKısıtlı: bulut senkronizasyonu, personel/bulut yetkilendirme, Yazar Kasa/GİB ve çevrimiçi mali entegrasyon işlemleri.\n\nİnternet olmasa da yerel verilerle çalışabilirsiniz. Bulut özellikleri için lisansı yenileyin.";
        }

        /// <summary>
        /// The known packages have fixed limits in every mode. An unknown or "none" package gets
        /// unlimited products in limited mode and 0 otherwise; CanCreateProduct treats 0 as having
        /// no package.
        /// </summary>
        public static int MaxProducts()
        {
            switch(PackageKey)
            {
                case "demo":return 50;
                case "starter":return 1000;
                case "pro":return 10000;
                case "enterprise":return int.MaxValue;
                case "lifetime":return int.MaxValue;
                default:return IsLimitedMode()?int.MaxValue:0;
            }
        }

        /// <summary>
        /// Limited mode overrides the package. For example, an expired "pro" license falls into
        /// limited mode and gets 1 user instead of 5.
        /// </summary>
        public static int MaxUsers()
        {
            if(IsLimitedMode())return 1;
            switch(PackageKey)
            {
                case "demo":return 1;
                case "starter":return 2;
                case "pro":return 5;
                case "enterprise":return int.MaxValue;
                case "lifetime":return int.MaxValue;
                default:return 0;
            }
        }

        /// <summary>
        /// Requires full mode plus any of three enabling flags set to "1", or the enterprise
        /// package. CanOpen relies on this to gate the fiscal module for pro.
        /// </summary>
        public static bool FiscalAllowed()
        {
            if(IsLimitedMode()||!HasUsableLicense())return false;
            return S("allow_fiscal","0")=="1"||S("module_fiscal","0")=="1"||S("integration_fiscal","0")=="1"||PackageKey=="enterprise";
        }

        /// <summary>
        /// Checks cloud expiry separately from IsExpired, because the two can use different dates.
        /// </summary>
        public static bool CloudSyncAllowed()
        {
            if(!HasUsableLicense()||IsCloudExpired())return false;
            return PackageKey=="pro"||PackageKey=="enterprise"||PackageKey=="lifetime"||S("allow_cloud_sync","0")=="1"||S("module_cloud_sync","0")=="1";
        }

        /// <summary>
        /// A new set is built on every call. Names are compared after CanOpen has mapped aliases.
        /// The fiscal module is not in the list, so it stays closed in limited mode.
        /// </summary>
        private static bool IsLimitedModuleAllowed(string module)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Ana Panel","Hızlı Satış","Ürün Yönetimi","Ürün Ekle","Kategori / Grup","Hızlı Reyon","Cari Hesap","Alış Faturası","Satış Geçmişi","Raporlar","Kritik Stok","Stok Sayımı","Fiş Tasarımı","Şifre Değiştir","Yedekleme","Güncelleme","Ayarlar"}.Contains(module);
        }

        /// <summary>
        /// The checks run in this order: alias mapping, always-open screens, settings screens, the
        /// mode gate, staff permissions, then package restrictions. On success the message is "".
        /// Settings screens are refused only to staff, whatever the license state.
        /// </summary>
        public static bool CanOpen(string module,out string message)
        {
            module=(module??"").Trim();
            // Maps alternative screen names to the names used by every comparison below.
            module=module switch{"Ürün Listesi"=>"Ürün Yönetimi","Yeni Ürün"=>"Ürün Ekle","Kategoriler"=>"Kategori / Grup","Müşteriler / Cariler"=>"Cari Hesap","Rapor Merkezi"=>"Raporlar","Hızlı Mali Kurulum"=>"Yazar Kasa / GİB",_=>module};
            message="";
            // These screens open regardless of license or role.
            if(module=="Ana Panel"||module=="Genel Bakış"||module=="Güncelleme"||module=="Şifre Değiştir")return true;
            if(module=="Ayarlar"||module=="Genel Ayarlar"||module=="Lisans / Bulut")
            {
                if(IsStaff)
                {
                    message="Bu ekrana sadece yönetici hesabı erişebilir.";
                    return false;
                }
                return true;
            }
            // Limited mode restricts access to the allowed list. Locked mode refuses every screen
            // that was not returned above.
            if(IsLimitedMode())
            {
                if(!IsLimitedModuleAllowed(module))
                {
                    message="Bu özellik çevrimiçi lisans gerektirir ve Yerel Kullanım modunda kapalıdır.\n\nSatış, ürün, stok, cari, rapor ve yedekleme işlemlerine yerel olarak devam edebilirsiniz.";
                    return false;
                }
            }
            else if(!HasUsableLicense())
            {
                message=IsHardBlocked()?"Bu lisans yönetici tarafından pasife alınmış veya iptal edilmiş. Program yalnızca lisans yenileme ekranına erişebilir.":"Aktif lisans bulunamadı. Yönetici hesabıyla Ayarlar > Lisans / Bulut bölümünden lisansı panelden yenileyin.";
                return false;
            }
            // A staff module with no mapped permission gets perm "" and is refused. For example,
            // "Satış Geçmişi" maps to nothing, so staff can never open it, even in limited mode.
            if(IsStaff)
            {
                string perm=module switch
                {
                    "Hızlı Satış"=>"can_sale",
                    "Cari Hesap"=>"can_customers",
                    "Ürün Yönetimi"=>"can_products",
                    "Ürün Ekle"=>"can_products",
                    "Kategori / Grup"=>"can_products",
                    "Hızlı Reyon"=>"can_products",
                    "Alış Faturası"=>"can_stock",
                    "Stok Sayımı"=>"can_stock",
                    "Kritik Stok"=>"can_stock",
                    "Raporlar"=>"can_reports",
                    "Yazar Kasa / GİB"=>"can_fiscal",
                    "Yedekleme"=>"can_backup",
                    "Ayarlar"=>"can_settings",
                    "Kullanıcı / Personel"=>"can_settings",
                    _=>""
                };
                if(perm==""||!UserPerm(perm))
                {
                    message="Bu personel için modül yetkisi kapalı. Yönetici > Kullanıcı / Personel ekranından yetki verin.";
                    return false;
                }
            }
            // Limited mode skips package restrictions, because the limited list above already
            // applied.
            if(IsLimitedMode())return true;
            // Demo allows only the listed modules. Starter refuses three modules. Pro refuses
            // fiscal unless FiscalAllowed returns true. Enterprise, lifetime and unknown packages
            // have no extra restriction.
            if(PackageKey=="demo")
            {
                if(!new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Hızlı Satış","Ürün Yönetimi","Ürün Ekle","Kategori / Grup","Cari Hesap","Kullanıcı / Personel"}.Contains(module))
                {
                    message="Bu pakette bu modül kapalı. Daha kapsamlı lisans gerekir.";
                    return false;
                }
            }
            else if(PackageKey=="starter")
            {
                if(new HashSet<string>(StringComparer.OrdinalIgnoreCase){"Yazar Kasa / GİB","Yedekleme","Stok Sayımı"}.Contains(module))
                {
                    message="Bu modül Başlangıç paketinde yok. Pro/Enterprise pakete yükseltin veya ek modül satın alın.";
                    return false;
                }
            }
            else if(PackageKey=="pro"&&module=="Yazar Kasa / GİB"&&!FiscalAllowed())
            {
                message="Yazar Kasa / GİB modülü pakete otomatik dahil değildir. Admin panelinden harici entegrasyon onayı gerekir.";
                return false;
            }
            return true;
        }

        public static bool Check(string module)
        {
            if(CanOpen(module,out string message))return true;
            MessageBox.Show(message,"Lisans / Yetki Kilidi",MessageBoxButtons.OK,MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// When showMessage is false, it returns the same answer without showing any dialog.
        /// </summary>
        public static bool CanWriteProducts(bool showMessage=true)
        {
            if(!CanOpen("Ürün Ekle",out string message))
            {
                if(showMessage)MessageBox.Show(message,"Lisans / Yetki Kilidi",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return false;
            }
            if(IsStaff&&!UserPerm("can_products"))
            {
                if(showMessage)MessageBox.Show("Bu personelin ürün ekleme/güncelleme yetkisi yok.","Yetki",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Editing an existing product needs only write rights. A new product must also fit the
        /// package limit.
        /// </summary>
        public static bool CanCreateProduct(bool isNew,bool showMessage=true)
        {
            if(!isNew)return CanWriteProducts(showMessage);
            if(!CanWriteProducts(showMessage))return false;
            int limit=MaxProducts();
            if(limit<=0)
            {
                if(showMessage)MessageBox.Show("Aktif paket bulunamadığı için ürün oluşturulamaz.","Paket Limiti",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return false;
            }
            // int.MaxValue means unlimited, so the count query is skipped.
            if(limit==int.MaxValue)return true;
            // Counts products whose active flag is 1 or NULL. For example, with starter's limit of
            // 1000 and 1000 such rows, 1000>=1000 and creation is refused.
            if(Db.ScalarInt("SELECT COUNT(*) FROM products WHERE IFNULL(active,1)=1")>=limit)
            {
                if(showMessage)MessageBox.Show($"Paket ürün limitine ulaştı. Paket: {PackageKey}, limit: {limit} ürün.","Paket Limiti",MessageBoxButtons.OK,MessageBoxIcon.Warning);
                return false;
            }
            return true;
        }
    }
}
