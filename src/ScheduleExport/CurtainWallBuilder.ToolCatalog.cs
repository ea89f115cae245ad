/*
 * Builds the list of command descriptors as fresh McpTool objects in one pass. Every name,
 * description, field key and field type is fetched from Resources2.Messages at the moment of the
 * call, so the entries carry no literal text of their own. Each entry pairs a name and description
 * with an McpInputSchema whose Type is always Resources2.Messages.iec(). That schema maps field
 * keys to McpPropertySchema values and, where present, lists the required keys. The class keeps no
 * state of its own, so the output depends only on what the message table returns at that moment.
 */
using System.Collections.Generic;
using RalroLix.MCP.Models;

namespace ScheduleExport
{
    public static partial class CurtainWallBuilder
    {
        /// <summary>
        /// Each call creates a new list and new descriptor objects and queries the message table
        /// again, so callers may change what they get back without affecting later calls. Entries
        /// are appended in a fixed order, so the returned order is the order written here. Each
        /// Properties block is a collection initializer, which calls Dictionary.Add for every key.
        /// If two key calls inside one entry return equal strings, Add throws ArgumentException and
        /// the method returns nothing. The same happens if any message call throws.
        /// </summary>
        public static List<McpTool> BuildTools()
        {
            // The list starts empty and only grows through the Add calls below, so an entry left
            // out here is absent from the result.
            var list = new List<McpTool>();

            // An entry with no input fields. Properties is given as an empty dictionary rather
            // than left unset, so the schema still carries a field map, just one with zero keys.
            // Required is not assigned, so this entry names no required fields.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iea(),
                Description = Resources2.Messages.ieb(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>()
                }
            });

            // One optional field, keyed by ief and typed by ieg. No Required list is set, so a
            // caller may omit this field.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ied(),
                Description = Resources2.Messages.iee(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ief(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ieh() } }
                    }
                }
            });

            // A second entry with no input fields. It follows the same empty-dictionary pattern as
            // the first, and its schema differs from it only in the name and description messages.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iei(),
                Description = Resources2.Messages.iej(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>()
                }
            });

            // One field, keyed by gon and typed by iem, which is also the single required key. The
            // Required list calls gon() again rather than reusing a stored value, so both calls
            // must keep returning the same string, or the required name will stop matching any
            // property key.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iek(),
                Description = Resources2.Messages.iel(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.gon(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ien() } }
                    },
                    Required = new List<string> { Resources2.Messages.gon() }
                }
            });

            // Another entry with no input fields, with an empty property map and no Required list.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ieo(),
                Description = Resources2.Messages.iep(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>()
                }
            });

            // One optional field that pairs key ies with description iet. That exact pairing is
            // repeated in many later entries, so changing the text behind iet() changes the field
            // description in all of them at once.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ieq(),
                Description = Resources2.Messages.ier(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iet() } }
                    }
                }
            });

            // Its input schema matches the one above field for field (ies with iet, typed iem).
            // Only the name and description messages tell the two entries apart.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ieu(),
                Description = Resources2.Messages.iev(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iet() } }
                    }
                }
            });

            // One optional field keyed by iey and typed by iez. The key iey appears in many later
            // entries, each with its own description message, so only the key and type stay the
            // same across them.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iew(),
                Description = Resources2.Messages.iex(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ifa() } }
                    }
                }
            });

            // Two fields, and both are required. The field iff is typed with iec(), the same
            // message used for every schema's own Type. Its declared type is therefore whatever
            // value the whole input schema uses, and it moves with that message if the message
            // changes.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ifb(),
                Description = Resources2.Messages.ifc(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ifd(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ife() } },
                        { Resources2.Messages.iff(), new McpPropertySchema { Type = Resources2.Messages.iec(), Description = Resources2.Messages.ifg() } }
                    },
                    Required = new List<string> { Resources2.Messages.ifd(), Resources2.Messages.iff() }
                }
            });

            // Six fields, and only ifd is required. The field ifd is keyed the same as in the
            // entry above but carries the ifj description, while ies keeps its shared iet
            // description. The fields ifp and ifs share type ifq, and ifm uses ifn.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ifh(),
                Description = Resources2.Messages.ifi(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ifd(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ifj() } },
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iet() } },
                        { Resources2.Messages.ifk(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ifl() } },
                        { Resources2.Messages.ifm(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.ifo() } },
                        { Resources2.Messages.ifp(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ifr() } },
                        { Resources2.Messages.ifs(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ift() } }
                    },
                    Required = new List<string> { Resources2.Messages.ifd() }
                }
            });

            // Five fields, and three of them are required: ifw, gnb and ifz. The pairs gnb with
            // ify and ifz with iga appear again unchanged in a later seven-field entry, so those
            // two descriptions are shared between the two commands.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ifu(),
                Description = Resources2.Messages.ifv(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ifw(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ifx() } },
                        { Resources2.Messages.gnb(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ify() } },
                        { Resources2.Messages.ifz(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.iga() } },
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iet() } },
                        { Resources2.Messages.igb(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.igc() } }
                    },
                    Required = new List<string> { Resources2.Messages.ifw(), Resources2.Messages.gnb(), Resources2.Messages.ifz() }
                }
            });

            // Three fields. Two of them, gol and igg, are required, and igi, typed ifn, is
            // optional. The key gol is reused in several later entries, each with its own
            // description.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.igd(),
                Description = Resources2.Messages.ige(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.gol(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.igf() } },
                        { Resources2.Messages.igg(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.igh() } },
                        { Resources2.Messages.igi(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.igj() } }
                    },
                    Required = new List<string> { Resources2.Messages.gol(), Resources2.Messages.igg() }
                }
            });

            // Three fields, and only ifd is required. The two optional fields, ign and igp, are
            // both typed ifn. The key ifd keeps type ieg here, as it does everywhere, but gets yet
            // another description, igm.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.igk(),
                Description = Resources2.Messages.igl(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ifd(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.igm() } },
                        { Resources2.Messages.ign(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.igo() } },
                        { Resources2.Messages.igp(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.igq() } }
                    },
                    Required = new List<string> { Resources2.Messages.ifd() }
                }
            });

            // A single required field, ifd, with description igt. Across the entries that use ifd,
            // its description message changes each time (ife, ifj, igm, igt) while its key and
            // type stay fixed.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.igr(),
                Description = Resources2.Messages.igs(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ifd(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.igt() } }
                    },
                    Required = new List<string> { Resources2.Messages.ifd() }
                }
            });

            // Four fields, and only iey is required. Here ies carries the igx description instead
            // of the usual iet, so editing iet does not reach this entry. The key iha is reused
            // later with different descriptions.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.igu(),
                Description = Resources2.Messages.igv(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.igw() } },
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.igx() } },
                        { Resources2.Messages.igy(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.igz() } },
                        { Resources2.Messages.iha(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ihb() } }
                    },
                    Required = new List<string> { Resources2.Messages.iey() }
                }
            });

            // The same two keys as the previous entry, iey and ies, but neither is required here.
            // The field iey gets its own description, ihe, while ies goes back to the shared iet.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ihc(),
                Description = Resources2.Messages.ihd(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ihe() } },
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iet() } }
                    }
                }
            });

            // Seven fields, with only gnb and ifz required. Those two reuse the ify and iga
            // descriptions from the five-field entry above. The pair ihn with iho is also shared:
            // it appears unchanged in two later entries.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ihf(),
                Description = Resources2.Messages.ihg(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ihh(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ihi() } },
                        { Resources2.Messages.ihj(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ihk() } },
                        { Resources2.Messages.gnb(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ify() } },
                        { Resources2.Messages.ifz(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.iga() } },
                        { Resources2.Messages.ihl(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ihm() } },
                        { Resources2.Messages.ihn(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iho() } },
                        { Resources2.Messages.ihp(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ihq() } }
                    },
                    Required = new List<string> { Resources2.Messages.gnb(), Resources2.Messages.ifz() }
                }
            });

            // Nine fields. The four ifq-typed keys iht, ihv, ihx and ihz form the required set.
            // The same four keys come back later, once with all four required and once with none
            // required, and each time with different descriptions.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ihr(),
                Description = Resources2.Messages.ihs(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iht(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ihu() } },
                        { Resources2.Messages.ihv(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ihw() } },
                        { Resources2.Messages.ihx(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ihy() } },
                        { Resources2.Messages.ihz(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.iia() } },
                        { Resources2.Messages.iib(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.iic() } },
                        { Resources2.Messages.ihn(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iho() } },
                        { Resources2.Messages.iid(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iie() } },
                        { Resources2.Messages.iif(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iig() } },
                        { Resources2.Messages.iih(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.iii() } }
                    },
                    Required = new List<string> { Resources2.Messages.iht(), Resources2.Messages.ihv(), Resources2.Messages.ihx(), Resources2.Messages.ihz() }
                }
            });

            // One optional field, iey, typed iez, with its own description, iil.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iij(),
                Description = Resources2.Messages.iik(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iil() } }
                    }
                }
            });

            // Seven fields, and the required set is iey plus gol. The key iiy is reused in a later
            // entry with a different description, and the three fields iis, iiu and iiw share type
            // ifn.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iim(),
                Description = Resources2.Messages.iin(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iio() } },
                        { Resources2.Messages.gol(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iip() } },
                        { Resources2.Messages.iiq(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.iir() } },
                        { Resources2.Messages.iis(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.iit() } },
                        { Resources2.Messages.iiu(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.iiv() } },
                        { Resources2.Messages.iiw(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.iix() } },
                        { Resources2.Messages.iiy(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iiz() } }
                    },
                    Required = new List<string> { Resources2.Messages.iey(), Resources2.Messages.gol() }
                }
            });

            // Two fields, and only iey is required. The optional iis keeps type ifn, as in the
            // entry above, but its description changes to ijd.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ija(),
                Description = Resources2.Messages.ijb(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ijc() } },
                        { Resources2.Messages.iis(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.ijd() } }
                    },
                    Required = new List<string> { Resources2.Messages.iey() }
                }
            });

            // Three fields and no Required list, so all are optional. The keys ijg and iji come
            // back in a later entry, where iji keeps the same ijj description but ijg gets a new
            // one.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ije(),
                Description = Resources2.Messages.ijf(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ijg(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ijh() } },
                        { Resources2.Messages.iji(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ijj() } },
                        { Resources2.Messages.ijk(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ijl() } }
                    }
                }
            });

            // The same four ifq-typed keys as the nine-field entry, all four required, plus an
            // optional gol. Every one of these fields has a description unique to this entry, so
            // none of them tracks changes made for other commands.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ijm(),
                Description = Resources2.Messages.ijn(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iht(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ijo() } },
                        { Resources2.Messages.ihv(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ijp() } },
                        { Resources2.Messages.ihx(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ijq() } },
                        { Resources2.Messages.ihz(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ijr() } },
                        { Resources2.Messages.gol(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ijs() } }
                    },
                    Required = new List<string> { Resources2.Messages.iht(), Resources2.Messages.ihv(), Resources2.Messages.ihx(), Resources2.Messages.ihz() }
                }
            });

            // Two optional iem-typed fields. The field ies keeps the shared iet description, and
            // ijv appears only here.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ijt(),
                Description = Resources2.Messages.iju(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iet() } },
                        { Resources2.Messages.ijv(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ijw() } }
                    }
                }
            });

            // Four optional fields. Here ies carries description ijz and gol carries ika, both
            // different from their other uses. The fields ikb and ikd are both typed ifn.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ijx(),
                Description = Resources2.Messages.ijy(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ijz() } },
                        { Resources2.Messages.gol(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ika() } },
                        { Resources2.Messages.ikb(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.ikc() } },
                        { Resources2.Messages.ikd(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.ike() } }
                    }
                }
            });

            // Three fields, all typed iez. The fields ikh and ikj are required, while ikl is
            // optional. The key ikl is reused in a later entry with a different description.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ikf(),
                Description = Resources2.Messages.ikg(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ikh(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iki() } },
                        { Resources2.Messages.ikj(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ikk() } },
                        { Resources2.Messages.ikl(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ikm() } }
                    },
                    Required = new List<string> { Resources2.Messages.ikh(), Resources2.Messages.ikj() }
                }
            });

            // Four fields, with ikp and ies required. This is the only entry that puts ies in its
            // Required list, and here ies also carries its own description, ikr, instead of the
            // shared one.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ikn(),
                Description = Resources2.Messages.iko(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ikp(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ikq() } },
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ikr() } },
                        { Resources2.Messages.gnb(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.iks() } },
                        { Resources2.Messages.ifz(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ikt() } }
                    },
                    Required = new List<string> { Resources2.Messages.ikp(), Resources2.Messages.ies() }
                }
            });

            // Two optional fields: ies with the shared iet, and ikw typed ifq with description
            // ikx. The key ikw appears in the next two entries with a different description each
            // time.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iku(),
                Description = Resources2.Messages.ikv(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iet() } },
                        { Resources2.Messages.ikw(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ikx() } }
                    }
                }
            });

            // Three optional fields. The field ila is typed ieg, ies keeps iet, and ikw changes
            // its description to ilc while keeping type ifq.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iky(),
                Description = Resources2.Messages.ikz(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ila(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ilb() } },
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iet() } },
                        { Resources2.Messages.ikw(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ilc() } }
                    }
                }
            });

            // Four optional fields. This entry gives ies its own description, ilh, and gives ikw a
            // third description, ilk. The field ili is typed iez and is used only here.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ild(),
                Description = Resources2.Messages.ile(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ilf(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ilg() } },
                        { Resources2.Messages.ies(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ilh() } },
                        { Resources2.Messages.ili(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ilj() } },
                        { Resources2.Messages.ikw(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ilk() } }
                    }
                }
            });

            // Another entry with no input fields, keeping the same empty property map and no
            // Required list as the others of that kind.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ill(),
                Description = Resources2.Messages.ilm(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>()
                }
            });

            // Four fields, with ilp and ilr required. The fields ilt (type ifn) and iha (type iem)
            // are optional, and iha carries description ilv here.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iln(),
                Description = Resources2.Messages.ilo(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ilp(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ilq() } },
                        { Resources2.Messages.ilr(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ils() } },
                        { Resources2.Messages.ilt(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.ilu() } },
                        { Resources2.Messages.iha(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ilv() } }
                    },
                    Required = new List<string> { Resources2.Messages.ilp(), Resources2.Messages.ilr() }
                }
            });

            // The largest schema, with eleven fields and no Required list, so every field may be
            // omitted, including the four ifq keys that other entries require. The field ihn keeps
            // its shared iho description, while the rest carry descriptions unique to this entry.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ilw(),
                Description = Resources2.Messages.ilx(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ily(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ilz() } },
                        { Resources2.Messages.iht(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ima() } },
                        { Resources2.Messages.ihv(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.imb() } },
                        { Resources2.Messages.ihx(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.imc() } },
                        { Resources2.Messages.ihz(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.imd() } },
                        { Resources2.Messages.iib(), new McpPropertySchema { Type = Resources2.Messages.ifq(), Description = Resources2.Messages.ime() } },
                        { Resources2.Messages.ihn(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iho() } },
                        { Resources2.Messages.imf(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.img() } },
                        { Resources2.Messages.imh(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.imi() } },
                        { Resources2.Messages.imj(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.imk() } },
                        { Resources2.Messages.iml(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.imm() } }
                    }
                }
            });

            // Five optional fields. The field imx is typed with iec(), the same message as the
            // schema's own Type, as also happens for iff and inc elsewhere. Editing that one
            // message therefore changes both the schema type and these field types.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.imn(),
                Description = Resources2.Messages.imo(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.imp(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.imq() } },
                        { Resources2.Messages.imr(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ims() } },
                        { Resources2.Messages.imt(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.imu() } },
                        { Resources2.Messages.imv(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.imw() } },
                        { Resources2.Messages.imx(), new McpPropertySchema { Type = Resources2.Messages.iec(), Description = Resources2.Messages.imy() } }
                    }
                }
            });

            // Six optional fields. The field ijg gets a new description, inb, while iji keeps ijj
            // from its earlier use. The field inc is typed with the schema-type message iec().
            list.Add(new McpTool
            {
                Name = Resources2.Messages.imz(),
                Description = Resources2.Messages.ina(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ijg(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.inb() } },
                        { Resources2.Messages.iji(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ijj() } },
                        { Resources2.Messages.inc(), new McpPropertySchema { Type = Resources2.Messages.iec(), Description = Resources2.Messages.ind() } },
                        { Resources2.Messages.ine(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.inf() } },
                        { Resources2.Messages.ing(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.inh() } },
                        { Resources2.Messages.ini(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.inj() } }
                    }
                }
            });

            // Two fields, with inm required and ino optional, both typed iez.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ink(),
                Description = Resources2.Messages.inl(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.inm(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.inn() } },
                        { Resources2.Messages.ino(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.inp() } }
                    },
                    Required = new List<string> { Resources2.Messages.inm() }
                }
            });

            // Two optional fields: iey with description ins, and inu typed ifn.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.inq(),
                Description = Resources2.Messages.inr(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ins() } },
                        { Resources2.Messages.inu(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.inv() } }
                    }
                }
            });

            // Two optional fields, listed with iny (type ifn) before iey. The field iey carries
            // its own description, ioa.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.inw(),
                Description = Resources2.Messages.inx(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iny(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.inz() } },
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ioa() } }
                    }
                }
            });

            // A single optional field, iod, typed ifn. Without a Required list the command can be
            // called with no fields at all.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iob(),
                Description = Resources2.Messages.ioc(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iod(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.ioe() } }
                    }
                }
            });

            // Two optional fields, ioh typed ieg and ioj typed ifn, each with a description used
            // only here.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iof(),
                Description = Resources2.Messages.iog(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ioh(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ioi() } },
                        { Resources2.Messages.ioj(), new McpPropertySchema { Type = Resources2.Messages.ifn(), Description = Resources2.Messages.iok() } }
                    }
                }
            });

            // Seven fields, and only iey is required. The key iiy comes back with a new
            // description, iow, and ios is reused later with another description.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iol(),
                Description = Resources2.Messages.iom(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iey(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ion() } },
                        { Resources2.Messages.ioo(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iop() } },
                        { Resources2.Messages.ioq(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ior() } },
                        { Resources2.Messages.ios(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iot() } },
                        { Resources2.Messages.iou(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iov() } },
                        { Resources2.Messages.iiy(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iow() } },
                        { Resources2.Messages.iox(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ioy() } }
                    },
                    Required = new List<string> { Resources2.Messages.iey() }
                }
            });

            // Six fields, all typed iez and all optional, since no Required list is set. Every key
            // and description in this entry appears nowhere else.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ioz(),
                Description = Resources2.Messages.ipa(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ipb(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ipc() } },
                        { Resources2.Messages.ipd(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ipe() } },
                        { Resources2.Messages.ipf(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ipg() } },
                        { Resources2.Messages.iph(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ipi() } },
                        { Resources2.Messages.ipj(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ipk() } },
                        { Resources2.Messages.ipl(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ipm() } }
                    }
                }
            });

            // Three fields, with only ipp required. The fields ipp and ipr are both typed ieg, and
            // ikl returns with description ipt instead of the ikm it had earlier.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ipn(),
                Description = Resources2.Messages.ipo(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ipp(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ipq() } },
                        { Resources2.Messages.ipr(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ips() } },
                        { Resources2.Messages.ikl(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.ipt() } }
                    },
                    Required = new List<string> { Resources2.Messages.ipp() }
                }
            });

            // Two fields, ipw (type iem) and ipy (type ieg), and both are required.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.ipu(),
                Description = Resources2.Messages.ipv(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ipw(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.ipx() } },
                        { Resources2.Messages.ipy(), new McpPropertySchema { Type = Resources2.Messages.ieg(), Description = Resources2.Messages.ipz() } }
                    },
                    Required = new List<string> { Resources2.Messages.ipw(), Resources2.Messages.ipy() }
                }
            });

            // Three optional fields. The field ihn carries iqc instead of its shared iho, and ios
            // carries iqf instead of the iot it had earlier.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iqa(),
                Description = Resources2.Messages.iqb(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.ihn(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iqc() } },
                        { Resources2.Messages.iqd(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iqe() } },
                        { Resources2.Messages.ios(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iqf() } }
                    }
                }
            });

            // The last entry with no input fields, with an empty property map and no Required
            // list.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iqg(),
                Description = Resources2.Messages.iqh(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>()
                }
            });

            // Four optional fields. Three of them, iqk, iqm and iqo, are typed iez, and iha
            // appears a third time with yet another description, iqq.
            list.Add(new McpTool
            {
                Name = Resources2.Messages.iqi(),
                Description = Resources2.Messages.iqj(),
                InputSchema = new McpInputSchema
                {
                    Type = Resources2.Messages.iec(),
                    Properties = new Dictionary<string, McpPropertySchema>
                    {
                        { Resources2.Messages.iqk(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iql() } },
                        { Resources2.Messages.iqm(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iqn() } },
                        { Resources2.Messages.iqo(), new McpPropertySchema { Type = Resources2.Messages.iez(), Description = Resources2.Messages.iqp() } },
                        { Resources2.Messages.iha(), new McpPropertySchema { Type = Resources2.Messages.iem(), Description = Resources2.Messages.iqq() } }
                    }
                }
            });

            // Hands back the list built during this call. Nothing is cached, so the next call
            // rebuilds every entry from the message table.
            return list;
        }
    }
}
