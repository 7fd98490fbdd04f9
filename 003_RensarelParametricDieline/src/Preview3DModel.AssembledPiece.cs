/*
 * Builds a rigid 3D preview model for one flat piece of a dieline by placing rectangular windows
 * of the piece's cut material into space. The constructor gets the piece's material regions from
 * TemplateEngine.ArtworkRegions, each as an outer ring followed by hole rings, and can keep only
 * the regions that hold a retained seed point. Patch clips every kept region to a source rectangle
 * and records one face per surviving region, together with a placement matrix. EdgeWrap copies an
 * existing face into a rectangular wrap strip, and Model packages the accumulated faces with the
 * template, geometry and piece data. Patch must run before EdgeWrap looks up its parent face and
 * before Model, which needs at least one face.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace Rensarel.ParametricDieline
{
    public static partial class Preview3DModel
    {
        /// <summary>
        /// Shared serializer whose limits are raised above the JavaScriptSerializer defaults of
        /// 2,097,152 characters and a recursion depth of 100, so large, deeply nested geometry
        /// documents can pass.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64000000, RecursionLimit = 160 };

        /// <summary>
        /// The second argument of each entry repeats the first argument of an earlier entry, and
        /// only the first entry leaves it empty. The entries therefore form a tree rooted at
        /// "body0", with each entry listed after the one it refers to.
        /// </summary>
        private static readonly Joint[] Joints = new[]
        {
            new Joint("body0","","",0,0,1d),
            new Joint("body1","body0","p184s0n0/0",90,0,.35),
            new Joint("body2","body1","p185s0n0/0",90,0,.35),
            new Joint("body3","body2","p166s0n0/0",90,0,.35),
            new Joint("glue","body0","p194s0n0/0",-90,0,.35),
            new Joint("top1","body1","p171s0n0/0",90,.35,.55),
            new Joint("top3","body3","p157s0n0/0",90,.35,.55),
            new Joint("bottom1","body1","p181s0n0/0",-90,.35,.55),
            new Joint("bottom3","body3","p164s0n0/0",-90,.35,.55),
            new Joint("topLid","body2","p199s0n0/0",90,.55,.85),
            new Joint("bottomLid","body0","p197s0n0/0",-90,.55,.85),
            new Joint("topTongue","topLid","p154s0n0/0",90,.55,1),
            new Joint("bottomTongue","bottomLid","p198s0n0/0",-90,.55,1)
        };
        /// <summary>
        /// Rows can share the same leading id and differ only in the second number, so one id may
        /// map to several rows. The final group of rows names "base" where the earlier rows name
        /// "body0" or "body1".
        /// </summary>
        private static readonly Profile[] Profiles = new[]
        {
            new Profile("043392921eed5a759fb8abfb9b8e2efc",1,"tuck-display",14,"body0",new[]{"left","leftStraight"}),new Profile("66b40e6bff1f50faa7579c90ec7b713f",1,"bottom-auto-fixed-cover",17,"body0",new[]{"A","B"}),new Profile("66b40e6bff1f50faa7579c90ec7b713f",2,"bottom-auto-fixed-cover",17,"body0",new[]{"A","B"}),new Profile("66b40e6bff1f50faa7579c90ec7b713f",3,"bottom-auto-fixed-cover",17,"body0",new[]{"A","B"}),new Profile("9d5ecde5e9eb5bdc914ab61e64a14b72",1,"bottom-auto-hang-panel",18,"body0",new[]{"A","B"}),new Profile("9d5ecde5e9eb5bdc914ab61e64a14b72",2,"bottom-auto-hang-panel",18,"body0",new[]{"A","B"}),new Profile("9d5ecde5e9eb5bdc914ab61e64a14b72",3,"bottom-auto-hang-panel",18,"body0",new[]{"A","B"}),new Profile("4410c16251375ff08b3b011f277cd772",1,"bottom-auto-tear",15,"body0",new[]{""}),new Profile("4410c16251375ff08b3b011f277cd772",2,"bottom-auto-tear",15,"body0",new[]{""}),new Profile("4410c16251375ff08b3b011f277cd772",3,"bottom-auto-tear",15,"body0",new[]{""}),new Profile("80b9d8c9b20e514ca235d321cda25fff",1,"bottom-auto-lock",17,"body0",new[]{"A","B"}),new Profile("80b9d8c9b20e514ca235d321cda25fff",2,"bottom-auto-lock",17,"body0",new[]{"A","B"}),new Profile("80b9d8c9b20e514ca235d321cda25fff",3,"bottom-auto-lock",17,"body0",new[]{"A","B"}),new Profile("f15cbd456c1f42c4a849764c881ac713",17,"tuck",13,"body0",new[]{"left","right","leftStraight","rightStraight"}),new Profile("02019d52745d4c248a0fbc8613b987c9",3,"sleeve",5,"body0",new[]{"left","right"}),new Profile("02019d52745d4c248a0fbc8613b987c9",4,"sleeve",5,"body0",new[]{"left","right"}),new Profile("02019d52745d4c248a0fbc8613b987c9",5,"sleeve",5,"body0",new[]{"left","right"}),new Profile("1d704ad971ce45f68cc8c22f6628e30e",4,"sleeve",9,"body0",new[]{"left","right"}),new Profile("1d704ad971ce45f68cc8c22f6628e30e",5,"sleeve",9,"body0",new[]{"left","right"}),new Profile("1d704ad971ce45f68cc8c22f6628e30e",6,"sleeve",9,"body0",new[]{"left","right"}),new Profile("1d704ad971ce45f68cc8c22f6628e30e",7,"sleeve",9,"body0",new[]{"left","right"}),new Profile("1d704ad971ce45f68cc8c22f6628e30e",8,"sleeve",9,"body0",new[]{"left","right"}),new Profile("91eb7e61daf94ba7ab65723a46b0947e",4,"sleeve",13,"body0",new[]{"left","right"}),new Profile("91eb7e61daf94ba7ab65723a46b0947e",5,"sleeve",13,"body0",new[]{"left","right"}),new Profile("91eb7e61daf94ba7ab65723a46b0947e",6,"sleeve",13,"body0",new[]{"left","right"}),new Profile("91eb7e61daf94ba7ab65723a46b0947e",7,"sleeve",13,"body0",new[]{"left","right"}),new Profile("91eb7e61daf94ba7ab65723a46b0947e",8,"sleeve",13,"body0",new[]{"left","right"}),new Profile("9f813ac1b0974f6294d1b9119ea161bf",4,"glued-flaps",13,"body1",new[]{""}),new Profile("2929d387ad004fbb85e2d3fba0b1f692",4,"glued-flaps",13,"body1",new[]{""}),new Profile("2929d387ad004fbb85e2d3fba0b1f692",5,"glued-flaps",13,"body1",new[]{""}),new Profile("4d4bef7e32a64fdabc6ca9c352f77dfd",11,"tuck-lock",15,"body0",new[]{"reverse","straight"}),new Profile("781c6c5722d84c459d29f31236016e41",11,"tuck-lock",17,"body0",new[]{"reverse","straight"}),new Profile("4d4bef7e32a64fdabc6ca9c352f77dfd",12,"tuck-lock",15,"body0",new[]{"reverse","straight"}),new Profile("781c6c5722d84c459d29f31236016e41",12,"tuck-lock",17,"body0",new[]{"reverse","straight"}),new Profile("280f9e7d82744dedb8dd98b7aa233123",12,"tuck-fixed-cover",15,"body0",new[]{"left","right","leftStraight","rightStraight"}),new Profile("e9fa3c9843fd425bb70a07c302194d26",12,"tuck-hang-panel",16,"body0",new[]{"left","right","leftStraight","rightStraight"}),new Profile("b833c176706c493b87cc863717168925",15,"bottom-snap",13,"body0",new[]{"A","B"}),new Profile("b833c176706c493b87cc863717168925",16,"bottom-snap",13,"body0",new[]{"A","B"}),new Profile("b833c176706c493b87cc863717168925",17,"bottom-snap",13,"body0",new[]{"A","B"}),new Profile("b833c176706c493b87cc863717168925",18,"bottom-snap",13,"body0",new[]{"A","B"}),new Profile("b833c176706c493b87cc863717168925",19,"bottom-snap",13,"body0",new[]{"A","B"}),new Profile("b833c176706c493b87cc863717168925",20,"bottom-snap",13,"body0",new[]{"A","B"}),new Profile("b833c176706c493b87cc863717168925",21,"bottom-snap",13,"body0",new[]{"A","B"}),new Profile("b833c176706c493b87cc863717168925",22,"bottom-snap",13,"body0",new[]{"A","B"}),new Profile("3f2826fb8dd64ef68c721222a96908c7",9,"bottom-fixed-cover",15,"body0",new[]{"A","B"}),new Profile("3f2826fb8dd64ef68c721222a96908c7",10,"bottom-fixed-cover",15,"body0",new[]{"A","B"}),new Profile("3f2826fb8dd64ef68c721222a96908c7",11,"bottom-fixed-cover",15,"body0",new[]{"A","B"}),new Profile("3f2826fb8dd64ef68c721222a96908c7",12,"bottom-fixed-cover",15,"body0",new[]{"A","B"}),new Profile("3f2826fb8dd64ef68c721222a96908c7",13,"bottom-fixed-cover",15,"body0",new[]{"A","B"}),new Profile("3f2826fb8dd64ef68c721222a96908c7",14,"bottom-fixed-cover",15,"body0",new[]{"A","B"}),new Profile("3f2826fb8dd64ef68c721222a96908c7",15,"bottom-fixed-cover",15,"body0",new[]{"A","B"}),new Profile("616f0703d3634ed59d119d6f16ace33e",10,"bottom-lock",15,"body0",new[]{"A","B"}),new Profile("616f0703d3634ed59d119d6f16ace33e",11,"bottom-lock",15,"body0",new[]{"A","B"}),new Profile("616f0703d3634ed59d119d6f16ace33e",12,"bottom-lock",15,"body0",new[]{"A","B"}),new Profile("616f0703d3634ed59d119d6f16ace33e",13,"bottom-lock",15,"body0",new[]{"A","B"}),new Profile("616f0703d3634ed59d119d6f16ace33e",14,"bottom-lock",15,"body0",new[]{"A","B"}),new Profile("616f0703d3634ed59d119d6f16ace33e",15,"bottom-lock",15,"body0",new[]{"A","B"}),new Profile("616f0703d3634ed59d119d6f16ace33e",16,"bottom-lock",15,"body0",new[]{"A","B"}),new Profile("d6017f82187c496785cf69095fff7e96",9,"bottom-hang-panel",16,"body0",new[]{"A","B"}),new Profile("d6017f82187c496785cf69095fff7e96",10,"bottom-hang-panel",16,"body0",new[]{"A","B"}),new Profile("d6017f82187c496785cf69095fff7e96",11,"bottom-hang-panel",16,"body0",new[]{"A","B"}),new Profile("d6017f82187c496785cf69095fff7e96",12,"bottom-hang-panel",16,"body0",new[]{"A","B"}),new Profile("d6017f82187c496785cf69095fff7e96",13,"bottom-hang-panel",16,"body0",new[]{"A","B"}),new Profile("d6017f82187c496785cf69095fff7e96",14,"bottom-hang-panel",16,"body0",new[]{"A","B"}),new Profile("d6017f82187c496785cf69095fff7e96",15,"bottom-hang-panel",16,"body0",new[]{"A","B"}),new Profile("234ffc0aba595e82844068ffca0b336e",7,"bottom-tear",13,"body0",new[]{""}),new Profile("234ffc0aba595e82844068ffca0b336e",8,"bottom-tear",13,"body0",new[]{""}),new Profile("234ffc0aba595e82844068ffca0b336e",9,"bottom-tear",13,"body0",new[]{""}),new Profile("234ffc0aba595e82844068ffca0b336e",10,"bottom-tear",13,"body0",new[]{""}),new Profile("234ffc0aba595e82844068ffca0b336e",11,"bottom-tear",13,"body0",new[]{""}),new Profile("234ffc0aba595e82844068ffca0b336e",12,"bottom-tear",13,"body0",new[]{""}),new Profile("234ffc0aba595e82844068ffca0b336e",13,"bottom-tear",13,"body0",new[]{""}),new Profile("234ffc0aba595e82844068ffca0b336e",14,"bottom-tear",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",5,"bottom-long-cover",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",6,"bottom-long-cover",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",7,"bottom-long-cover",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",8,"bottom-long-cover",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",9,"bottom-long-cover",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",10,"bottom-long-cover",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",11,"bottom-long-cover",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",12,"bottom-long-cover",13,"body0",new[]{""}),new Profile("87c25801f7b5526795d87debe96f73f9",13,"bottom-long-cover",13,"body0",new[]{""}),new Profile("d6cac25969f15d4d98e360512623b709",5,"tuck-raised",19,"body0",new[]{"reverse","straight"}),new Profile("d6cac25969f15d4d98e360512623b709",6,"tuck-raised",19,"body0",new[]{"reverse","straight"}),new Profile("d6cac25969f15d4d98e360512623b709",7,"tuck-raised",19,"body0",new[]{"reverse","straight"}),new Profile("d6cac25969f15d4d98e360512623b709",8,"tuck-raised",19,"body0",new[]{"reverse","straight"}),new Profile("ab0f44a297c856f9b7d9fec70cfdf570",1,"bottom-corrugated",17,"body0",new[]{""}),new Profile("ab0f44a297c856f9b7d9fec70cfdf570",2,"bottom-corrugated",17,"body0",new[]{""}),new Profile("ab0f44a297c856f9b7d9fec70cfdf570",3,"bottom-corrugated",17,"body0",new[]{""}),new Profile("91715c0029064e7b99caba155ba318f0",11,"bottom-auto",15,"body0",new[]{"A","B"}),new Profile("91715c0029064e7b99caba155ba318f0",12,"bottom-auto",15,"body0",new[]{"A","B"}),new Profile("91715c0029064e7b99caba155ba318f0",13,"bottom-auto",15,"body0",new[]{"A","B"}),
            new Profile("1f82f7b01d0e561ea632af7b83c4dd86",3,"net-four-wing",5,"base",new[]{""}),
            new Profile("3bde057be07454a09d69b189c8658928",4,"net-insert-ring",6,"base",new[]{""}),
            new Profile("18188058a5c8424c8541dc921260d9c0",4,"net-wrap-flaps",13,"base",new[]{""}),
            new Profile("08ef2744e23c408bbe8797b7f381caa6",4,"net-side-tissue",13,"base",new[]{""}),
            new Profile("5c6f8fc9101d4a949976a2b20d86238c",4,"net-side-tissue-lock",13,"base",new[]{""}),
            new Profile("a9d84c7c7b935c5e93f0267575402150",5,"net-hinged-tongue",14,"base",new[]{""}),
            new Profile("4a67d56fcdf0439c9d135aafdc6a2b44",6,"net-triangle-tissue",11,"base",new[]{""}),
            new Profile("e1c98c9e6eea4f80a8ac966f33a45224",4,"net-tissue",13,"base",new[]{""}),
            new Profile("7cd8315532ce5d65b59ec9c3bcd2b44d",4,"net-hinged-hook",14,"base",new[]{""}),
            new Profile("1427306da46b5fa7ba09fa5625350946",3,"net-double-raised",9,"base",new[]{""}),
            new Profile("7eb6aa363c2750c298f0d3ebebfc72b8",3,"net-glued-raised",7,"base",new[]{""}),
            new Profile("fccda7f38e8a4fa99cc8262fc2af6249",2,"net-chopstick",4,"base",new[]{""})
        };
        /// <summary>
        /// The indexer form of the initializer means a repeated key would overwrite the earlier
        /// value rather than throw.
        /// </summary>
        private static readonly Dictionary<string, int> ExtendedNetIds = new Dictionary<string, int> { ["05b341898c245274a7f407a20970145f"] = 5, ["0a77701a87765f7ebf4cd803de3cd720"] = 4, ["15c73f7180a5506590f53cfe03224eee"] = 4, ["1ffd92f1f8d25ac08b8c6787b027d2eb"] = 4, ["2f8938f7e77e5a8dbbb1019f517b77e7"] = 5, ["6fa0e9994d17527aaf75d318ddeb5c86"] = 3, ["a6a4384ec49d5475a8c4b681adc3d262"] = 5, ["b2f5250bdcfe553681c6a3d86c2bf393"] = 4, ["c2b2ef27455b55b7b675e72c89d993f0"] = 5, ["c6d873ce353c551086c484931741ac8a"] = 4, ["e1a4eb70dd5154ac99a31a155e74e33d"] = 4, ["728478b4297149d387cad586bb5dfde5"] = 9 };
        private static readonly Dictionary<string, int> ExtendedTubeIds = new Dictionary<string, int> { ["97f84359e23a5ca981f8f0f397989434"] = 9, ["f01e7d1c0cb0501f97955f127bf5a6bc"] = 3, ["1b881ffa176d55d6b0933eb4519486a2"] = 4, ["81ca640e817252ba8bcee7830b93298f"] = 8, ["7c8d06c2d1095c329920aa4250256027"] = 8, ["2dfda37087825ea48a35747297baf55a"] = 8, ["d46dd94f89995279ba7dee1c73a95093"] = 9, ["111c6cde67d0419bbde504f82e8424f8"] = 7, ["c5386136dce55a5b9e10f3faaadb584f"] = 5, ["bde82dfec7455fb895835590b6500990"] = 5, ["c15257fe7ee95a5aaf93c0f864d6e840"] = 4, ["85c777d407e555e888cea96217131b7a"] = 4, ["69f5bb8abd6c5a02a7a6f527a5e2a71f"] = 6, ["9a58413581ae5369b23a51fb8eaa04d0"] = 4, ["c438c50fa7ac5f2b93d1363a37da8ccf"] = 4, ["f7626431d77c5dfb8093aa55cb407ce7"] = 6, ["e3c41b3a84635032b79bf5e0022a0467"] = 6, ["d5c82c4624895e5ca10a2119e2585637"] = 7 };
        private static readonly Dictionary<string, int> ExtendedTrayIds = new Dictionary<string, int> { ["057cb816ef8e52feb67a4f37cedfb274"] = 6, ["8c5f279b6ddc51dcac1b866782310890"] = 8, ["94c89dc6889c55f5995b4a50ac2a9e1e"] = 8, ["adda360cb4df576a8da6e58bc9accef1"] = 7, ["a154d1db589c4c9ba7707239bc64a1a2"] = 8, ["af8b0089f49c50438d5dd9fb68d6a2c7"] = 7, ["bcaa883d3332555182ff35e4152f4da4"] = 7, ["c7bb0daefbd15e028e29b08d67497ef9"] = 7, ["c8391a8d966d501ba265e1c4ac9676ca"] = 7, ["dd98ca5841af5d0e96f8b9848b9ddb52"] = 7, ["f6536224ac705e38a847b1635b1b29e3"] = 7, ["dcf91b27641c5bb3bba59830a630aed4"] = 7, ["67d64e9900c35f50a5b5158451ce66ca"] = 6 };
        private sealed partial class AssembledPiece
        {
            /// <summary>
            /// Faces accumulate in call order across Patch and EdgeWrap calls, and Model returns
            /// them in that order.
            /// </summary>
            private readonly List<Dictionary<string, object>> faces = new List<Dictionary<string, object>>();
            private readonly Dictionary<string, object> geometry, piece, template;
            /// <summary>
            /// Indexed as [region][ring][point][coordinate]. Ring 0 is the region's outer boundary
            /// and any later rings are holes, which is how Patch and the seed filter use them.
            /// sourceDomains keeps every region, and domains holds the filtered subset.
            /// </summary>
            private readonly double[][][][] domains, sourceDomains;
            /// <summary>
            /// Read as [minX, minY, maxX, maxY], since Patch and EdgeWrap compare source[0] and
            /// source[1] against the first two entries and source[2] and source[3] against the last
            /// two.
            /// </summary>
            public readonly double[] Bounds;
            public readonly double Thickness;
            /// <summary>
            /// retainedSeeds holds points given as [x, y]. When it is null, every region of the
            /// piece is kept.
            /// </summary>
            public AssembledPiece(Dictionary<string, object> geometry, Dictionary<string, object> piece, double thickness, double[][] retainedSeeds = null)
            {
                // Only the references are stored. The template entry is read once here and is used
                // again by Model.
                this.geometry = geometry; this.piece = piece; template = O(geometry["template"]); Thickness = thickness;
                Bounds = P(piece["bounds"]);
                // The new dictionary is a shallow copy, so swapping in the piece's own cut,
                // emptying crease and removing foldJunctions leave the caller's geometry
                // untouched.
                var concrete = new Dictionary<string, object>(geometry) { ["cut"] = piece["cut"], ["crease"] = new object[0] };
                concrete.Remove("foldJunctions");
                // The region extraction therefore runs on this piece's cut alone, with no creases.
                // Each region's cut paths become rings of coordinate arrays.
                sourceDomains = A(TemplateEngine.ArtworkRegions(concrete)["regions"]).Select(O).Select(region => A(region["cut"]).Select(O).Select(path => A(path["points"]).Select(P).ToArray()).ToArray()).ToArray();
                // A region survives when at least one seed lies inside its outer ring and inside
                // none of its holes. A seed sitting in a hole cut from a region does not keep that
                // region.
                domains = retainedSeeds == null ? sourceDomains : sourceDomains.Where(domain => retainedSeeds.Any(seed => Contains(domain[0], seed[0], seed[1]) && !domain.Skip(1).Any(hole => Contains(hole, seed[0], seed[1])))).ToArray();
                // Without at least one surviving region, no later Patch could produce a face, so
                // construction stops here.
                Need(domains.Length > 0, "装配定位点需要落在保留的裁切材料内。");
            }
            /// <summary>
            /// source is a rectangle [minX, minY, maxX, maxY] in flat piece coordinates. origin is
            /// where its minimum corner lands in 3D, and x and y are the 3D directions of the flat
            /// x and y axes.
            /// </summary>
            public void Patch(string name, double[] source, double[] origin, double[] x, double[] y, double[] bevel = null)
            {
                // The rectangle must have positive width and height and lie within Bounds, with a
                // tolerance of 0.001 on each side.
                Need(source[2] > source[0] && source[3] > source[1] && source[0] >= Bounds[0] - .001 && source[1] >= Bounds[1] - .001 && source[2] <= Bounds[2] + .001 && source[3] <= Bounds[3] + .001, "装配区域超出本片刀版，请检查下料参数。");
                // The normal is the cross product x × y. It has unit length only when x and y are
                // perpendicular unit vectors.
                double[] normal = new[] { x[1] * y[2] - x[2] * y[1], x[2] * y[0] - x[0] * y[2], x[0] * y[1] - x[1] * y[0] };
                // A 4×4 matrix with columns x, y, normal and translation, so the translation sits
                // in elements 12–14. The translation is chosen so that the flat point (source[0],
                // source[1]) maps to origin minus half the thickness along the normal. Example:
                // with x=(1,0,0), y=(0,1,0), source min (10,20), origin (0,0,0) and Thickness 2,
                // the translation is (-10,-20,-1).
                double[] matrix = new[] { x[0], x[1], x[2], 0, y[0], y[1], y[2], 0, normal[0], normal[1], normal[2], 0, origin[0] - x[0] * source[0] - y[0] * source[1] - normal[0] * Thickness / 2, origin[1] - x[1] * source[0] - y[1] * source[1] - normal[1] * Thickness / 2, origin[2] - x[2] * source[0] - y[2] * source[1] - normal[2] * Thickness / 2, 1 };
                // Counts only the faces actually added, so regions that are skipped do not use up
                // a suffix.
                int index = 0;
                foreach (var domain in domains)
                {
                    // The outer ring is clipped to the source rectangle, so regions outside the
                    // window come back with too few points or zero area.
                    var outer = ClipAssemblyRing(domain[0], source);
                    // Regions whose clipped outline has fewer than 3 points or an area below 1e-6
                    // produce no face.
                    if (outer.Length < 3 || Math.Abs(RingArea(outer)) < .000001) continue;
                    // Holes are clipped to the same rectangle and are dropped when they fall
                    // outside the window or collapse to a sliver. The outer ring stays first.
                    var contours = new[] { outer }.Concat(domain.Skip(1).Select(ring => ClipAssemblyRing(ring, source)).Where(ring => ring.Length >= 3 && Math.Abs(RingArea(ring)) > .000001)).ToArray();
                    // The first face takes the bare name, and later faces take "-2", "-3" and so
                    // on. index++ returns 0 and then 1 and 2, so after the first face the suffix
                    // is the incremented value. The role is "board" when the piece id ends with
                    // "Board" (ordinal match) or equals "sideBoards", and "paper" otherwise. The
                    // bevel defaults to four zeros.
                    faces.Add(new Dictionary<string, object> { ["id"] = name + (index++ == 0 ? "" : "-" + index), ["parent"] = "", ["hinge"] = null, ["role"] = S(piece, "id").EndsWith("Board", StringComparison.Ordinal) || S(piece, "id") == "sideBoards" ? "board" : "paper", ["contours"] = contours, ["patchBounds"] = source, ["assembledTransform"] = matrix, ["bevel"] = bevel ?? new double[4] });
                }
            }
            /// <summary>
            /// Produces the output dictionary, passing the stored faces, bounds, thickness and
            /// source data through unchanged apart from the id cleanup.
            /// </summary>
            public Dictionary<string, object> Model()
            {
                // Requires at least one face from Patch or EdgeWrap before any model is returned.
                Need(faces.Count > 0, "此物料尚未建立可显示的装配面。");
                // The template id has any "local:" text removed. crease is always an empty array
                // here, and the whole piece dictionary is passed along as sourceMachining.
                return new Dictionary<string, object>{ ["schema"]="dieline-preview-3d/1", ["units"]="mm", ["templateId"]=S(template,"id").Replace("local:",""), ["templateRevision"]=template["revision"], ["foldProfile"]="rigid-assembled", ["geometryHash"]=Fingerprint(geometry), ["sourcePiece"]=piece["id"], ["sourceBounds"]=geometry["bounds"], ["bounds"]=Bounds, ["thickness"]=Thickness, ["dimensions"]=geometry["dimensions"], ["faces"]=faces.ToArray(), ["cut"]=piece["cut"], ["crease"]=new object[0], ["sourceMachining"]=piece };
            }
            /// <summary>
            /// axis, side, anchor and board are not interpreted here. They are stored in the face's
            /// edgeWrap entry, next to a radius derived from Thickness.
            /// </summary>
            public void EdgeWrap(string name, string parent, double[] source, int axis, int side, double anchor, double board)
            {
                // Uses a tighter tolerance of 0.00001 than Patch does, and also requires a
                // rectangle of positive size inside Bounds.
                Need(source[0] >= Bounds[0] - .00001 && source[1] >= Bounds[1] - .00001 && source[2] <= Bounds[2] + .00001 && source[3] <= Bounds[3] + .00001 && source[0] < source[2] && source[1] < source[3], "包边区域需要位于本片面纸范围内。");
                // Single throws unless exactly one existing face has the parent id, so that face
                // must already exist from Patch. The piece must have exactly one kept region with
                // no holes. That region, clipped to source, must cover the full rectangle area to
                // within 0.00001, so the wrap strip is solid material.
                var face = faces.Single(f => S(f,"id")==parent); var rect=new[]{new[]{source[0],source[1]},new[]{source[2],source[1]},new[]{source[2],source[3]},new[]{source[0],source[3]}}; Need(domains.Length==1&&domains[0].Length==1&&Math.Abs(Math.Abs(RingArea(ClipAssemblyRing(domains[0][0],source)))-(source[2]-source[0])*(source[3]-source[1]))<.00001,"直边包覆需要完整的矩形面纸区域。");
                // The wrap starts as a shallow copy of the parent face, so it shares the parent's
                // placement matrix and role. Its outline is replaced by the plain source rectangle
                // with zero bevel. The radius is 0.64 times Thickness, so a thickness of 0.5 gives
                // 0.32.
                var wrap = new Dictionary<string,object>(face); wrap["id"]=name; wrap["patchBounds"]=source; wrap["contours"]=new[]{rect}; wrap["bevel"]=new double[4]; wrap["edgeWrap"]=new Dictionary<string,object>{["axis"]=axis,["side"]=side,["anchor"]=anchor,["boardThickness"]=board,["radius"]=Thickness*.64}; faces.Add(wrap);
            }
        }
    }
}
