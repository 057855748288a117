/*
 * Holds a fixed, in-code table of per-game editor settings and exposes two read paths over it.
 * Each EditorSpec row ties a slug and display data to host, reply, bridge and token settings,
 * process names, save hints and a PinSpec for its HTML file. FindBySlug returns one whole row for
 * a slug. ToTargetInfos projects every row into a lighter GameTargetInfo that carries only
 * identity and save-hint fields. Nothing here writes to All after static initialization, so both
 * methods see the same rows in the same order.
 */
using System;

namespace RennoVio
{
    /// <summary>
    /// Every member is static, and the only state is the All array, built once when the type is
    /// initialized; both methods only read it.
    /// </summary>
    public static class GameCatalog
    {
        public static readonly EditorSpec[] All = new EditorSpec[]
        {
            new EditorSpec {
                // Slug is the only unique key; AppId, process name and Origin are not. The two
                // ho-tu-lo-shu rows share AppId "952860", ProcessNames, SaveHints, ReplyMode and
                // BridgeFamily, and differ only in slug, title, Origin, pin and the second row's
                // WorkshopId. The three REST rows share one Origin. Only one row has an empty
                // AppId, and it is also the only row with IsManualFreeGame set. TokenMetaName is
                // filled on two of the three REST rows and empty everywhere else. ReplyMode takes
                // one of four strings here: PostJson, PostStr, ExecScript or HttpStream.
                Slug = "amazing-cultivation-simulator", TitleKo = "요대수선모의기", AppId = "955900",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://acs-editor.local/", ReplyMode = "PostJson",
                BridgeFamily = "A8-ACS", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"Amazing Cultivation Simulator"},
                SaveHints = new[]{"Amazing Cultivation Simulator","Saves"},
                Pin = new PinSpec("amazing-cultivation-simulator", "amazing-cultivation-simulator.html", 829520L, "8b89f473ce60df3e344d91ef898b94eb557cbd1e79efec57e66d7e330d2a60e7")
            },
            new EditorSpec {
                Slug = "beast-saga", TitleKo = "영수강호", AppId = "2232880",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://beast-saga.local/", ReplyMode = "PostJson",
                BridgeFamily = "A5-Kind", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"BeastSaga"},
                SaveHints = new[]{"BeastSaga","Save"},
                Pin = new PinSpec("beast-saga", "beast-saga.html", 1385936L, "cf2a994f92821f2b2689ee255aec10d4ef0387671aa1d39db37026e40b288363")
            },
            new EditorSpec {
                Slug = "heroes-vow", TitleKo = "영웅입지전", AppId = "3020510",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://heroesvow.local/", ReplyMode = "PostJson",
                BridgeFamily = "A2-CmdRes", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"ThreeKingdom","TKEditor"},
                SaveHints = new[]{"ThreeKingdom","Save"},
                Pin = new PinSpec("heroes-vow", "heroes-vow.html", 1101000L, "13d8ab781b984b015a19596ac77ee5add467690ccb2db02041e4d8e9aad832d2")
            },
            new EditorSpec {
                Slug = "heros-adventure", TitleKo = "대협입지전", AppId = "1948980",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://heros-adventure.local/", ReplyMode = "PostJson",
                BridgeFamily = "A6-Session", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"Wulin"},
                SaveHints = new[]{"Wulin","Save"},
                Pin = new PinSpec("heros-adventure", "heros-adventure.html", 883222L, "55d3d62cd0d1d27798c429d85b7dbc64eb636aa5a1f003de6149582111e2f14b")
            },
            new EditorSpec {
                Slug = "ho-tu-lo-shu", TitleKo = "하락군협전", AppId = "952860",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://ho-tu-lo-shu.local/", ReplyMode = "PostStr",
                BridgeFamily = "A1-Cmd", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"J2"},
                SaveHints = new[]{"HoTuLoShu","SaveData"},
                Pin = new PinSpec("ho-tu-lo-shu", "ho-tu-lo-shu.html", 1061337L, "e1c782afc23e71e305bc3c2980456362a491330a6dbe690c3e5d52d88a2723fb")
            },
            new EditorSpec {
                Slug = "ho-tu-lo-shu-14books", TitleKo = "십사천서", AppId = "952860",
                WorkshopId = "3138418939", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://ssts.local/", ReplyMode = "PostStr",
                BridgeFamily = "A1-Cmd", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"J2"},
                SaveHints = new[]{"HoTuLoShu","SaveData"},
                Pin = new PinSpec("ho-tu-lo-shu-14books", "ho-tu-lo-shu-14books.html", 4796604L, "029394e4522b905c9e6dcc9176e8a139f7768261749981e40adee119693071b9")
            },
            new EditorSpec {
                Slug = "jianghu-chronicles", TitleKo = "강호록", AppId = "1909840",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://jhl.local/", ReplyMode = "ExecScript",
                BridgeFamily = "A7-Promise", ExecResolveFn = "__JHL_BRIDGE_RESOLVE__", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"JianghuChronicles","Jianghu","JHL"},
                SaveHints = new[]{"Jianghu","Save"},
                Pin = new PinSpec("jianghu-chronicles", "jianghu-chronicles.html", 486001L, "657af33a85d1606fae2418b713c37bc14da57cced694f8a453b4d6c8ddf22d08")
            },
            new EditorSpec {
                Slug = "jingu-qunxiazhuan", TitleKo = "금고군협전", AppId = "3313720",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://jingu.local/", ReplyMode = "PostJson",
                BridgeFamily = "A2-CmdRes", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"JinGu"},
                SaveHints = new[]{"JinGu","Save"},
                Pin = new PinSpec("jingu-qunxiazhuan", "jingu-qunxiazhuan.html", 1599431L, "9ad174659e5a6f6698dd3d1c1e485f80c83d4b61b55121456a35ff921dea0902")
            },
            new EditorSpec {
                Slug = "jinshu-qunxiazhuan", TitleKo = "금서군협전", AppId = "",
                WorkshopId = "", IsManualFreeGame = true,
                HostMode = "WebResourceVirtual", Origin = "https://jinshu-editor.local/", ReplyMode = "PostJson",
                BridgeFamily = "A5-Kind", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"jinshuqunxiazhuan","qunxia52"},
                SaveHints = new[]{"Save"},
                Pin = new PinSpec("jinshu-qunxiazhuan", "jinshu-qunxiazhuan.html", 887578L, "d0adfdd26ab9b6ecdc4bee9a717316b9cb054690d9e1acc7ce0ca3dd703330fe")
            },
            new EditorSpec {
                Slug = "legend-of-mortal", TitleKo = "활협전", AppId = "1859910",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://lom-editor.local/", ReplyMode = "ExecScript",
                BridgeFamily = "A8-LOM", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"Mortal"},
                SaveHints = new[]{"Obb","Save"},
                Pin = new PinSpec("legend-of-mortal", "legend-of-mortal.html", 419555L, "809a46bdc51fffb808f2f141928ec8195b437f1ba3e273dbc54bc57b3e6d4d10")
            },
            new EditorSpec {
                Slug = "longyin-lizhizhuan", TitleKo = "용윤입지전", AppId = "3202030",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://lyz.local/", ReplyMode = "ExecScript",
                BridgeFamily = "A7-Promise", ExecResolveFn = "__LYZ_BRIDGE_RESOLVE__", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"longyinlizhizhuan"},
                SaveHints = new[]{"LongYin","Save"},
                Pin = new PinSpec("longyin-lizhizhuan", "longyin-lizhizhuan.html", 740121L, "071616c0415676731f4998edfb4fe2d6ad5d7d7e06f34f46dc262510df68df9f")
            },
            new EditorSpec {
                Slug = "mingjing", TitleKo = "명경강호행", AppId = "3834880",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceRest", Origin = "http://127.0.0.1/", ReplyMode = "HttpStream",
                BridgeFamily = "B-REST", ExecResolveFn = "", TokenHeader = "X-MingJing-Token", TokenMetaName = "",
                ProcessNames = new[]{"MingJing"},
                SaveHints = new[]{"MingJing","Save"},
                Pin = new PinSpec("mingjing", "mingjing.html", 565713L, "509cd1ddb513e59253a978b18d70377d14b8f972d83932131ed927ea19ba4639")
            },
            new EditorSpec {
                Slug = "mushouden", TitleKo = "맹장삼국", AppId = "3285500",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://mushouden.local/", ReplyMode = "PostStr",
                BridgeFamily = "A1-Cmd", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"Mushouden"},
                SaveHints = new[]{"Mushouden","Save"},
                Pin = new PinSpec("mushouden", "mushouden.html", 627590L, "842fadef8d2b33a0b2a0bc33e163ae1c8e532669a7ec9915be492f7862a58175")
            },
            new EditorSpec {
                Slug = "my-jianghu", TitleKo = "몽강호", AppId = "1471180",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://myjh-editor.local/", ReplyMode = "PostJson",
                BridgeFamily = "A4-Type", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"DreamRivakes"},
                SaveHints = new[]{"MyJiangHu","Save"},
                Pin = new PinSpec("my-jianghu", "my-jianghu.html", 1015370L, "e17f89e41e4db68727a65b0dba98fb92ea1408ee5ae390c323e937ec93951c75")
            },
            new EditorSpec {
                Slug = "next-jianghu-2", TitleKo = "하일참강호 2", AppId = "1606180",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://nj2-editor.local/", ReplyMode = "PostJson",
                BridgeFamily = "A4-Type", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"NextJianghu"},
                SaveHints = new[]{"NextJianghu","Save"},
                Pin = new PinSpec("next-jianghu-2", "next-jianghu-2.html", 3148860L, "02ca06e30d8c36b2bd32ed6e94195052c3904b476acc80143f814dfa422d8d85")
            },
            new EditorSpec {
                Slug = "path-of-kung-fu", TitleKo = "도검강호로", AppId = "2361680",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://path-of-kung-fu.local/", ReplyMode = "PostJson",
                BridgeFamily = "A7-Method", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"daojianjianghulu"},
                SaveHints = new[]{"DaoJian","Save"},
                Pin = new PinSpec("path-of-kung-fu", "path-of-kung-fu.html", 741978L, "4431a7299e58f80524f956b4b23bb7c1fd29064b5a29b36325c178355fcf11d9")
            },
            new EditorSpec {
                Slug = "path-of-wuxia", TitleKo = "협지도", AppId = "1189630",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://pow-editor.local/", ReplyMode = "PostStr",
                BridgeFamily = "A3-Action", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"PathOfWuxia"},
                SaveHints = new[]{"PathOfWuxia","SaveData"},
                Pin = new PinSpec("path-of-wuxia", "path-of-wuxia.html", 2719836L, "3d61dd2f17da0c4bb1f44da8e3b1adb882b9a2b208c60cec9f61a6ff6427b8e4")
            },
            new EditorSpec {
                Slug = "reincarnation-cultivation", TitleKo = "윤회수선전", AppId = "3458620",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://lrs.local/", ReplyMode = "ExecScript",
                BridgeFamily = "A7-Promise", ExecResolveFn = "__LRS_BRIDGE_RESOLVE__", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"re-xiuxian legend"},
                SaveHints = new[]{"Reincarnation","Save"},
                Pin = new PinSpec("reincarnation-cultivation", "reincarnation-cultivation.html", 472777L, "5e21c9799a280ea40089b84e1d44108f76f0a93c23f45ffa523f23ede9260285")
            },
            new EditorSpec {
                Slug = "scroll-of-taiwu", TitleKo = "태오회권", AppId = "838350",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://taiwu-editor.local/", ReplyMode = "PostStr",
                BridgeFamily = "A8-Taiwu", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"The Scroll Of Taiwu"},
                SaveHints = new[]{"The Scroll Of Taiwu","Save"},
                Pin = new PinSpec("scroll-of-taiwu", "scroll-of-taiwu.html", 623816L, "d23c32f77d73b20af127c98342a84ee14696771a1d1f385549c1937a2ff88179")
            },
            new EditorSpec {
                Slug = "tale-of-immortal", TitleKo = "귀곡팔황", AppId = "1468810",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://toi-editor.local/", ReplyMode = "PostJson",
                BridgeFamily = "A6-Session", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"guigubahuang"},
                SaveHints = new[]{"guigubahuang","CacheData"},
                Pin = new PinSpec("tale-of-immortal", "tale-of-immortal.html", 1451958L, "9b152aedb42180723f741f22245641c0fa7c54cd2091b00e86e2b2e26f923f39")
            },
            new EditorSpec {
                Slug = "tale-of-wuxia", TitleKo = "협객풍운전", AppId = "377530",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceRest", Origin = "http://127.0.0.1/", ReplyMode = "HttpStream",
                BridgeFamily = "B-REST", ExecResolveFn = "", TokenHeader = "X-TWX-Token", TokenMetaName = "twx-bridge-token",
                ProcessNames = new[]{"wuxia"},
                SaveHints = new[]{"TaleOfWuxia","Config"},
                Pin = new PinSpec("tale-of-wuxia", "tale-of-wuxia.html", 1818878L, "e82a29c1d1008d6e694a0e97c4dcdf3bade15a8a744ddb67793a62097f2cdaa9")
            },
            new EditorSpec {
                Slug = "tale-of-wuxia-prequel", TitleKo = "협객풍운전 전전", AppId = "650760",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceRest", Origin = "http://127.0.0.1/", ReplyMode = "HttpStream",
                BridgeFamily = "B-REST", ExecResolveFn = "", TokenHeader = "X-TWXP-Token", TokenMetaName = "twxp-bridge-token",
                ProcessNames = new[]{"YoungHero"},
                SaveHints = new[]{"TaleOfWuxiaThePreSequel","Save"},
                Pin = new PinSpec("tale-of-wuxia-prequel", "tale-of-wuxia-prequel.html", 938408L, "34cc0e1c5049128e9af5b70f5c5f63d1ebc7e413e7b035535c3dfa29f7d00ad8")
            },
            new EditorSpec {
                Slug = "wandering-sword", TitleKo = "일검풍운결", AppId = "1876890",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://wandering-sword.local/", ReplyMode = "PostJson",
                BridgeFamily = "A5-Kind", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"jh-win64-shipping","wandering_sword"},
                SaveHints = new[]{"Wandering_Sword","Saved"},
                Pin = new PinSpec("wandering-sword", "wandering-sword.html", 615120L, "da3230dab273677cc3f7c7d01c85daab944ef2e654b93564b82df9e6b14db1ed")
            },
            new EditorSpec {
                Slug = "windstop-strategy", TitleKo = "식풍곡전략", AppId = "2646320",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://windstop-strategy.local/", ReplyMode = "PostStr",
                BridgeFamily = "A1-Cmd", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"WindstopStrategy"},
                SaveHints = new[]{"Windstop","Save"},
                Pin = new PinSpec("windstop-strategy", "windstop-strategy.html", 903576L, "80468ac97f9dfa65f276c8fa27884252f3db70e20e791b540f1323b63cca57ca")
            },
            new EditorSpec {
                Slug = "world-of-kungfu", TitleKo = "대강호", AppId = "1407450",
                WorkshopId = "", IsManualFreeGame = false,
                HostMode = "WebResourceVirtual", Origin = "https://wok-editor.local/", ReplyMode = "PostJson",
                BridgeFamily = "A5-Kind", ExecResolveFn = "", TokenHeader = "", TokenMetaName = "",
                ProcessNames = new[]{"theworldofkongfu","theworldofkungfu"},
                SaveHints = new[]{"WorldOfKungfu","Save"},
                Pin = new PinSpec("world-of-kungfu", "world-of-kungfu.html", 651938L, "504b8abc7bb03cbd8ce05df276f1f1d788de1d6b2fd97cb623f4652e898699a7")
            }
        };

        /// <summary>
        /// Scans All linearly, comparing slugs ordinally and ignoring case. A lookup therefore
        /// costs one pass over the table and does not depend on the alphabetical order the rows
        /// happen to be in. It returns the table's own EditorSpec instance, or null when nothing
        /// matches. Example: "Beast-Saga" matches the "beast-saga" row, while "beast saga" with a
        /// space matches nothing and yields null.
        /// </summary>
        public static EditorSpec FindBySlug(string slug)
        {
            // Null and empty input return null at once, so a missing argument looks the same as an
            // unknown slug, and callers must check the result in either case.
            if (string.IsNullOrEmpty(slug)) return null;
            // The first matching row wins. No two slugs in the table are equal, even ignoring
            // case, so at most one row can match.
            for (int i = 0; i < All.Length; i++)
                if (string.Equals(All[i].Slug, slug, StringComparison.OrdinalIgnoreCase)) return All[i];
            // Reached only when no row matched; null is the only not-found signal, and no
            // exception is thrown.
            return null;
        }

        /// <summary>
        /// Builds a fresh GameTargetInfo array on each call, one entry per row of All in the same
        /// order, so index i of the result describes All[i]. Only the identity fields,
        /// IsManualFreeGame and SaveHints are carried over. Host, reply, bridge, token,
        /// process-name and pin settings stay behind and can be fetched with FindBySlug using the
        /// entry's Slug.
        /// </summary>
        public static GameTargetInfo[] ToTargetInfos()
        {
            // Sized from All.Length up front, so the result length always matches the table and
            // the loop below fills every slot.
            var infos = new GameTargetInfo[All.Length];
            // The index-based loop keeps position i aligned between All and infos; sorting the
            // result breaks that link.
            for (int i = 0; i < All.Length; i++)
            {
                // A local alias only; it reads All[i] once per row and changes nothing in the
                // catalog.
                var spec = All[i];
                // The strings and the bool are plain values, but SaveHints is an array, so the
                // info and the catalog row hold the same array reference. Writing into
                // infos[i].SaveHints[0] would change the catalog row's hint too. Example for the
                // second ho-tu-lo-shu row: Slug "ho-tu-lo-shu-14books", AppId "952860", WorkshopId
                // "3138418939", SaveHints {"HoTuLoShu","SaveData"}.
                infos[i] = new GameTargetInfo
                {
                    Slug = spec.Slug, TitleKo = spec.TitleKo, AppId = spec.AppId, WorkshopId = spec.WorkshopId,
                    IsManualFreeGame = spec.IsManualFreeGame, SaveHints = spec.SaveHints
                };
            }
            // Callers own the returned array and may reorder or replace its entries without
            // touching All; only the shared SaveHints arrays still reach back into the catalog.
            return infos;
        }
    }
}
